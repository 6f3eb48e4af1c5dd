/*
 * Validates a downloaded update description, picks the one package for this computer and checks an
 * RSA signature over its key fields. It also validates and orders release version strings. Read
 * runs its checks from cheap to costly: size, versions, a single target match, filename, package
 * size and hash format, download address, then signature. It throws FormatException or
 * CryptographicException at the first failure. Versions follow a semantic-version pattern whose
 * numeric parts are compared without parsing, so very long numbers never overflow.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Zalmevel.CentralHub
{
    [Serializable]
    public sealed class HubRelease
    {
        public string version;
        public string app_version;
        public string title;
        public string channel;
        public string[] notes;
        public HubReleaseArtifact[] artifacts;

        public static HubRelease Read(string json, string target)
        {
            // JSON over 131072 characters is refused before parsing.
            if (string.IsNullOrEmpty(json) || json.Length > 131072) throw new FormatException("Invalid update manifest.");
            var release = JsonUtility.FromJson<HubRelease>(json);
            if (release == null || !HubReleaseVersion.Valid(release.version) || !HubReleaseVersion.Valid(release.app_version))
                throw new FormatException("Invalid update version.");
            var artifact = release.ForTarget(target);
            if (artifact == null) throw new FormatException("An update for this computer is unavailable.");
            // The filename starts with a letter or digit and has 2 to 181 more letters, digits,
            // dots, underscores or hyphens before .zip. It must also contain the version. The
            // package size must be 1 byte to 512 MiB, and the hash must be 64 lowercase hex
            // digits.
            if (!Regex.IsMatch(artifact.filename ?? "", "^[A-Za-z0-9][A-Za-z0-9._-]{1,180}[.]zip$") ||
                !artifact.filename.Contains(release.version) || artifact.bytes <= 0 || artifact.bytes > 512L * 1024 * 1024 ||
                !Regex.IsMatch(artifact.sha256 ?? "", "^[0-9a-f]{64}$")) throw new FormatException("Invalid update package.");
            var expectedUrl = "https://hub.zalmevel.example/downloads/" + artifact.filename;
            // Only a relative /downloads/ path, or the same file name on the fixed update host, is
            // accepted.
            if (artifact.url != "/downloads/" + artifact.filename && artifact.url != expectedUrl) throw new FormatException("The update download address could not be verified.");
            if (!artifact.Authentic(release.version, release.app_version)) throw new CryptographicException("The update signature could not be verified.");
            return release;
        }

        public HubReleaseArtifact ForTarget(string target)
        {
            // Two artifacts for one target count as none, so an ambiguous target is refused.
            var matches = artifacts?.Where(artifact => artifact != null && artifact.target == target).ToArray();
            return matches != null && matches.Length == 1 ? matches[0] : null;
        }
    }

    [Serializable]
    public sealed class HubReleaseArtifact
    {
        public string filename;
        public string sha256;
        public string url;
        public string target;
        public string signature;
        public long bytes;

        public bool Authentic(string version, string appVersion) => Verify(version, appVersion,
            HubBuildInfo.UpdateKeyModulus, HubBuildInfo.UpdateKeyExponent);

        public bool Verify(string version, string appVersion, string modulus, string exponent)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) });
                // The signed text lists the fields one per line, each ending in a newline, with
                // bytes in decimal. Changing any one field breaks the signature.
                var data = $"ZALMEVEL-HUB-UPDATE-V1\n{version}\n{appVersion}\n{target}\n{filename}\n{sha256}\n{bytes}\n";
                return rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception error) when (error is FormatException || error is CryptographicException || error is ArgumentException) { return false; }
        }
    }

    public static class HubReleaseVersion
    {
        static readonly Regex Pattern = new Regex(
            @"^(0|[1-9][0-9]*)[.](0|[1-9][0-9]*)[.](0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:[.][0-9A-Za-z-]+)*))?$");

        public static bool Valid(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 100 || !Pattern.IsMatch(value)) return false;
            var prerelease = Pattern.Match(value).Groups[4].Value;
            return prerelease.Length == 0 ||
                prerelease.Split('.').All(part => !part.All(char.IsDigit) || part.Length == 1 || part[0] != '0');
        }

        /// <summary>
        /// Comparing by length and then ordinal works only because Valid forbids leading zeros. For
        /// example, 9 against 10 gives -1 from length alone.
        /// </summary>
        static int Number(string left, string right)
        {
            var lengthOrder = left.Length.CompareTo(right.Length);
            return lengthOrder != 0 ? lengthOrder : string.CompareOrdinal(left, right);
        }

        public static int Compare(string left, string right)
        {
            if (!Valid(left) || !Valid(right)) throw new FormatException("Invalid release version.");
            var leftMatch = Pattern.Match(left);
            var rightMatch = Pattern.Match(right);
            for (int index = 1; index <= 3; index++)
            {
                var order = Number(leftMatch.Groups[index].Value, rightMatch.Groups[index].Value);
                if (order != 0) return order;
            }

            var leftPre = leftMatch.Groups[4].Value;
            var rightPre = rightMatch.Groups[4].Value;
            // A version without a pre-release ranks above one with it. For 1.0.0 against
            // 1.0.0-rc.1, true.CompareTo(false) gives 1; two empty pre-releases give 0.
            if (leftPre.Length == 0 || rightPre.Length == 0) return (leftPre.Length == 0).CompareTo(rightPre.Length == 0);
            var leftParts = leftPre.Split('.');
            var rightParts = rightPre.Split('.');
            for (int index = 0; index < Math.Min(leftParts.Length, rightParts.Length); index++)
            {
                var leftNumeric = leftParts[index].All(char.IsDigit);
                var rightNumeric = rightParts[index].All(char.IsDigit);
                // Numeric parts rank below alphanumeric ones, so 1 sorts before alpha.
                var order = leftNumeric && rightNumeric ? Number(leftParts[index], rightParts[index])
                    : leftNumeric != rightNumeric ? (leftNumeric ? -1 : 1) : string.CompareOrdinal(leftParts[index], rightParts[index]);
                if (order != 0) return order;
            }
            // When all shared parts are equal, the longer list is greater, so alpha.1 follows
            // alpha.
            return leftParts.Length.CompareTo(rightParts.Length);
        }
    }
}
