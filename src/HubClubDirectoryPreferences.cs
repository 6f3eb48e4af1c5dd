/*
 * Keeps the set of saved club ids for one user in a JSON file under the persistent data path. Read
 * loads the file, and Save writes it back through a temporary file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Zalmevel.CentralHub
{
    /// <summary>Per-user saved clubs stored on this device.</summary>
    [Serializable]
    public sealed class HubClubDirectoryPreferences
    {
        public string[] saved = Array.Empty<string>();

        public bool Contains(string id) => Array.IndexOf(saved ?? Array.Empty<string>(), id) >= 0;

        public void Toggle(string id)
        {
            // Ids that are not GUIDs are ignored. Toggling the same id twice restores the original
            // list.
            if (!Guid.TryParse(id, out _)) return;
            saved = Contains(id)
                ? (saved ?? Array.Empty<string>()).Where(x => x != id).ToArray()
                : (saved ?? Array.Empty<string>()).Concat(new[] { id }).ToArray();
        }

        /// <summary>
        /// The file name is the lowercase hex SHA-256 of the user id, or of "local" when no user is
        /// given. This gives each user a separate 64-character file name.
        /// </summary>
        public static string ForUser(string user)
        {
            using (SHA256 hash = SHA256.Create())
                return Path.Combine(Application.persistentDataPath, "Clubs",
                    BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(user ?? "local")))
                        .Replace("-", "").ToLowerInvariant() + ".json");
        }

        public static HubClubDirectoryPreferences Read(string path)
        {
            try
            {
                HubClubDirectoryPreferences p = JsonUtility.FromJson<HubClubDirectoryPreferences>(File.ReadAllText(path)) ?? new HubClubDirectoryPreferences();
                // Drops ids that do not parse as GUIDs and removes duplicates, so a hand-edited
                // file cannot add bad or repeated entries.
                p.saved = (p.saved ?? Array.Empty<string>()).Where(x => Guid.TryParse(x, out _)).Distinct().ToArray();
                return p;
            }
            catch (Exception error) when (error is IOException || error is ArgumentException || error is UnauthorizedAccessException)
            {
                return new HubClubDirectoryPreferences();
            }
        }

        public bool Save(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a sibling .tmp file first means an interrupted write leaves the
                // previous file intact. File.Replace needs an existing target, so the first save
                // moves the temp file instead.
                File.WriteAllText(path + ".tmp", JsonUtility.ToJson(this));
                if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
                else File.Move(path + ".tmp", path);
                return true;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
