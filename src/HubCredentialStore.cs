using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Keeps the remembered refresh token in the OS credential store through HubOfflineVault, under
    /// a slot of its own. A lock file lets one process at a time read, rotate or delete it.
    /// </summary>
    public static class HubCredentialStore
    {
        private const string Slot = "hub-refresh-token";

        /// <summary>
        /// Null when nothing is stored or the store cannot be read, so a broken store behaves like
        /// a device with no saved login.
        /// </summary>
        public static string Read()
        {
            byte[] raw = null;
            try
            {
                raw = HubOfflineVault.Read(Slot);
                return raw == null || raw.Length == 0 ? null : Encoding.UTF8.GetString(raw);
            }
            catch { return null; }
            finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
        }

        public static bool Write(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            byte[] raw = Encoding.UTF8.GetBytes(token);
            try { return HubOfflineVault.Write(Slot, raw); }
            catch { return false; }
            finally { Array.Clear(raw, 0, raw.Length); }
        }

        /// <summary>
        /// A token that is already gone counts as deleted; any other failure is reported as false.
        /// </summary>
        public static bool Delete()
        {
            try { return HubOfflineVault.Delete(Slot); }
            catch { return false; }
        }

        /// <summary>
        /// Opens the lock file with no sharing, so a second holder, in this process or another,
        /// gets null until the first disposes the returned handle.
        /// </summary>
        public static IDisposable TryLock()
        {
            try
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                return new FileStream(Path.Combine(Application.persistentDataPath, "credential.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }
}
