/*
 * Finds, downloads, verifies and installs application updates for a fixed Windows target. A
 * release manifest is fetched a few seconds after start or on Check. Download streams the package
 * into a per-version cache, checks its size, SHA-256 and zip entry layout on a worker thread, and
 * only then renames it into place. Install checks it again, writes a JSON config and starts a
 * PowerShell script with it before quitting. Coroutines report progress through State and Status;
 * the package path set by a download is reused by Install.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace Zalmevel.CentralHub {
public sealed class HubUpdater : MonoBehaviour {
    private const string Origin = "https://updates.centralhub.example";
    /// <summary>
    /// The live download, kept so Update can show progress and CancelDownload can abort it; it is
    /// null outside a download.
    /// </summary>
    private UnityWebRequest request;
    private string package;
    private bool canceled;
    public HubUpdateState State { get; private set; }
    public string Status { get; private set; } = "Check for the latest Central Hub version.";
    public HubRelease Release { get; private set; }
    public bool Dismissed { get; set; }
    /// <summary>
    /// Busy blocks a new check or download while one is running; Available, Ready, Current and
    /// Failed all allow a restart.
    /// </summary>
    public bool Busy => State == HubUpdateState.Checking || State == HubUpdateState.Downloading || State == HubUpdateState.Verifying || State == HubUpdateState.Installing;
    public bool CanPrompt => !Dismissed && (State == HubUpdateState.Available || State == HubUpdateState.Ready);
    public string Target => "windows-x64";

    private IEnumerator Start() {
        // This command-line flag turns off the automatic check.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--offline-map-reopen-check") >= 0) yield break;
        // Waits three seconds of real time, unaffected by Time.timeScale, before the first check.
        yield return new WaitForSecondsRealtime(3f);
        Check();
    }

    public void Check() {
        if (Busy) return;
        StartCoroutine(CheckRelease());
    }

    private IEnumerator CheckRelease() {
        State = HubUpdateState.Checking;
        Status = "Checking for updates…";
        using var releaseRequest = UnityWebRequest.Get(Origin + "/releases/latest.json");
        releaseRequest.timeout = 12;
        yield return releaseRequest.SendWebRequest();
        if (releaseRequest.result != UnityWebRequest.Result.Success) {
            State = HubUpdateState.Failed;
            Status = "Could not check for updates right now.";
            yield break;
        }
        // Read refuses a bad or unsigned manifest by throwing; the check then ends Failed with its reason.
        try { Release = HubRelease.Read(releaseRequest.downloadHandler.text, Target); }
        catch (Exception exception) { Release = null; State = HubUpdateState.Failed; Status = exception.Message; yield break; }
        // If the manifest has no package for this target, the result is Current even when its
        // version is newer.
        HubReleaseArtifact artifact = Release.ForTarget(Target);
        // Only a strictly newer version counts as available; an equal or older one reports
        // Current.
        bool available = artifact != null && HubReleaseVersion.Compare(Release.version, HubBuildInfo.ReleaseVersion) > 0;
        State = available ? HubUpdateState.Available : HubUpdateState.Current;
        Status = available ? "Version " + Release.version + " is available." : "You’re using the latest Central Hub version.";
        // A completed check clears any earlier dismissal so the prompt can show again.
        Dismissed = false;
    }

    public void Download() {
        if (Busy || Release == null) return;
        StartCoroutine(DownloadRelease());
    }

    private IEnumerator DownloadRelease() {
        HubReleaseArtifact artifact = Release.ForTarget(Target);
        string directory;
        string partial;
        try {
            // Each version gets its own cache folder, and a leftover ".partial" is deleted so the
            // download starts from zero.
            directory = Path.Combine(Application.temporaryCachePath, "Updates", Release.version);
            Directory.CreateDirectory(directory);
            package = Path.Combine(directory, artifact.filename);
            partial = package + ".partial";
            if (File.Exists(partial)) File.Delete(partial);
        } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) {
            State = HubUpdateState.Failed;
            Status = "There isn’t enough writable storage for this update.";
            yield break;
        }
        canceled = false;
        State = HubUpdateState.Downloading;
        using (var download = UnityWebRequest.Get(Origin + "/downloads/" + artifact.filename)) {
            request = download;
            // With a redirect limit of 0, redirects end the request instead of being followed.
            download.redirectLimit = 0;
            download.timeout = 300;
            // removeFileOnAbort makes the handler delete the partial file when the request is
            // aborted.
            download.downloadHandler = new DownloadHandlerFile(partial) { removeFileOnAbort = true };
            var operation = download.SendWebRequest();
            while (!operation.isDone) {
                // Stops as soon as more bytes arrive than the manifest declares; the aborted
                // result is then reported as an interrupted download.
                if (download.downloadedBytes > (ulong)artifact.bytes) {
                    download.Abort();
                    break;
                }
                yield return null;
            }
            request = null;
            // A user cancel returns to Available so Download can be tried again, while any other
            // failure becomes Failed.
            if (canceled || download.result != UnityWebRequest.Result.Success) {
                if (File.Exists(partial)) File.Delete(partial);
                State = canceled ? HubUpdateState.Available : HubUpdateState.Failed;
                Status = canceled ? "Download canceled." : "The update download was interrupted. You can retry.";
                yield break;
            }
        }
        State = HubUpdateState.Verifying;
        Status = "Verifying the downloaded update…";
        // Hashing and zip inspection run on the thread pool so frames keep rendering; any
        // exception, including a size or hash mismatch, faults the task.
        var verification = Task.Run(() => ValidatePackage(partial, artifact, Target));
        while (!verification.IsCompleted) yield return null;
        if (verification.IsFaulted) {
            if (File.Exists(partial)) File.Delete(partial);
            State = HubUpdateState.Failed;
            Status = "The download failed verification. Please download it again.";
            yield break;
        }
        try {
            // The partial file becomes the package only after verification; an old package is
            // deleted first because File.Move does not overwrite.
            if (File.Exists(package)) File.Delete(package);
            File.Move(partial, package);
            State = HubUpdateState.Ready;
            Status = "The update is verified. Install it and restart when you’re ready.";
        } catch (IOException) {
            State = HubUpdateState.Failed;
            Status = "The verified update could not be saved. Please retry.";
        }
    }

    /// <summary>
    /// Throws IOException on the first failed check and returns normally for a valid package; used
    /// after download and again just before install.
    /// </summary>
    public static void ValidatePackage(string path, HubReleaseArtifact artifact, string target) {
        if (new FileInfo(path).Length != artifact.bytes) throw new IOException("Incorrect package size.");
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create())
            if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != artifact.sha256)
                throw new IOException("Incorrect package hash.");
        using var archive = ZipFile.OpenRead(path);
        // Every entry must sit under this root folder, which is "Windows/" for the windows-x64
        // target.
        string root = target.StartsWith("macos", StringComparison.Ordinal) ? "ZALMEVEL Central Hub.app/" : "Windows/";
        // Rejects archives with no entries or more than 50,000.
        if (archive.Entries.Count == 0 || archive.Entries.Count > 50000) throw new IOException("Invalid package.");
        long expanded = 0;
        foreach (ZipArchiveEntry entry in archive.Entries) {
            expanded += entry.Length;
            // Sums declared uncompressed sizes: the total may reach 4 GiB and each entry 2 GiB, so
            // three 1.5 GiB entries fail at the third (4.5 GiB).
            if (expanded > 4L * 1024 * 1024 * 1024 || entry.Length > 2L * 1024 * 1024 * 1024) throw new IOException("The expanded update is too large.");
            string normalized = entry.FullName.Replace('\\','/');
            // Rejects paths that start at the root, contain a colon or have a ".." segment, after
            // turning backslashes into slashes.
            if (normalized.StartsWith("/") || normalized.Contains(":") || Array.Exists(normalized.Split('/'), segment => segment == "..")) throw new IOException("Unsafe package path.");
            // Entries outside the root, other than the root folder itself, fail; macOS targets
            // also allow "__MACOSX/" entries.
            if (!normalized.StartsWith(root, StringComparison.Ordinal) && normalized.TrimEnd('/') != root.TrimEnd('/')) {
                if (!target.StartsWith("macos", StringComparison.Ordinal) || !normalized.StartsWith("__MACOSX/", StringComparison.Ordinal)) throw new IOException("Unexpected package contents.");
            }
            // The upper 16 bits hold the Unix mode, and file type 0xA000 under mask 0xF000 marks a
            // symbolic link.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IOException("Symbolic links are unsupported in update packages.");
        }
    }

    private void Update() {
        // downloadProgress runs from 0 to 1; for example, 0.437 shows as 44%.
        if (State == HubUpdateState.Downloading && request != null)
            Status = "Downloading update… " + Mathf.RoundToInt(request.downloadProgress*100).ToString() + "%";
    }
    /// <summary>
    /// The flag is set before Abort so the download loop reports Download canceled rather than a
    /// failure; Dismissed also hides the prompt.
    /// </summary>
    public void CancelDownload() { canceled = true; Dismissed = true; request?.Abort(); }

    public void Install() {
        // Installs only a package that has reached Ready.
        if (State != HubUpdateState.Ready) return;
        State = HubUpdateState.Installing;
        try {
            HubReleaseArtifact artifact = Release.ForTarget(Target);
            ValidatePackage(package, artifact, Target);
            string log = Path.Combine(Application.persistentDataPath, "update-install.log");
            string script = Path.Combine(Application.streamingAssetsPath, "Updater", Target.StartsWith("macos", StringComparison.Ordinal) ? "install-macos.sh" : "install-windows.ps1");
            var config = new InstallConfig { archive = package, sha256 = artifact.sha256, appVersion = Release.app_version, processId = DiagnosticsProcess.GetCurrentProcess().Id, log = log, original = DiagnosticsProcess.GetCurrentProcess().MainModule.FileName };
            // The install folder sits under the user's local application data, in "Programs".
            config.target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZALMEVEL Central Hub");
            // Refuse a populated directory that does not carry the install ownership token.
            string marker = Path.Combine(config.target, ".zalmevel-central-hub-install");
            // A missing or empty folder is accepted; a populated one needs the marker file with
            // exactly this token.
            if (Directory.Exists(config.target) && Directory.GetFileSystemEntries(config.target).Length != 0) {
                if (!File.Exists(marker) || File.ReadAllText(marker).Trim() != "net.zalmevel.centralhub.desktop") throw new IOException("The install folder already contains other files.");
            }
            string configPath = Path.Combine(Path.GetDirectoryName(package), "install.json");
            File.WriteAllText(configPath, JsonUtility.ToJson(config));
            // The script text is wrapped in a script block called with the config path as its
            // argument; single quotes are doubled to fit a PowerShell single-quoted string.
            string command = "& {\n" + File.ReadAllText(script) + "\n} '" + configPath.Replace("'", "''") + "'";
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no command-line quoting.
            var info = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command))) { UseShellExecute=false, CreateNoWindow=true };
            DiagnosticsProcess.Start(info);
            Status = "Restarting to install the update…";
            // The config passes the current process id and executable path, and the app quits
            // right after starting the installer.
            Application.Quit();
        } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is System.ComponentModel.Win32Exception) {
            State = HubUpdateState.Failed;
            // The exception message is appended so the user sees why installation stopped.
            Status = "The update could not be installed. " + exception.Message;
        }
    }

    /// <summary>
    /// Serialized by JsonUtility into install.json beside the package; its field names become the
    /// JSON keys.
    /// </summary>
    [Serializable] private sealed class InstallConfig { public string archive, sha256, appVersion, log, target, original; public int processId; }
}
}
