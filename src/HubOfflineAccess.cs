/*
 * Caches the last user the server allowed, with an expiry 30 days ahead, in a vault slot, and
 * reports that user only until the expiry passes.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Caches only a recent successful access verification, enabling an existing
    /// installation to open and use its offline map while the server
    /// cannot be reached. The server remains authoritative whenever it responds.
    /// </summary>
    public static class HubOfflineAccess
    {
        private const string Slot = "last-verified-maps-access";

        public static string User()
        {
            byte[] raw = null;
            try
            {
                raw = HubOfflineVault.Read(Slot);
                if (raw == null) return null;
                var lease = JsonConvert.DeserializeObject<Lease>(Encoding.UTF8.GetString(raw));
                // A missing entry, a blank user or an expired lease gives null, and so does any
                // failure in reading or parsing.
                return string.IsNullOrWhiteSpace(lease?.user) ||
                       lease.expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? null : lease.user;
            }
            catch { return null; }
            finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
        }

        public static bool Valid(string user)
        {
            // True only when a user is given and it equals the cached, unexpired user.
            return user != null && User() == user;
        }

        public static void Verified(string user, bool allowed)
        {
            // A denial deletes the cached lease instead of writing one.
            if (!allowed) { Clear(); return; }
            byte[] raw = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Lease
            {
                user = user,
                expires = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
            }));
            try { HubOfflineVault.Write(Slot, raw); }
            finally { Array.Clear(raw, 0, raw.Length); }
        }

        public static void Clear()
        {
            // A failed delete is ignored.
            try { HubOfflineVault.Delete(Slot); } catch { }
        }

        private sealed class Lease
        {
            public string user;
            public long expires;
        }
    }
}
