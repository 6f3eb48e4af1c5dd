/*
 * Stores, reads and deletes small binary keys in the Windows Credential Manager through Advapi32,
 * under names built from a caller's slot. Read copies the credential blob into a managed array and
 * frees the native record in a finally block. Write stages the bytes in unmanaged memory, then
 * zeroes and frees that memory whatever CredWriteW returns.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalmevel.CentralHub
{
    public static class HubOfflineVault
    {
        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CredReadW(string target, uint type, uint flags, out IntPtr p);
        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CredWriteW(ref Credential c, uint flags);
        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CredDeleteW(string target, uint type, uint flags);
        [DllImport("Advapi32.dll")] static extern void CredFree(IntPtr p);
        static string TargetName(string slot)
        {
            // Slots must have 1 to 150 characters. A bad slot throws instead of returning false or
            // null.
            if (string.IsNullOrEmpty(slot) || slot.Length > 150) throw new ArgumentException("Invalid key reference");
            return "ZALMEVEL/Offline/" + slot;
        }
        public static byte[] Read(string slot)
        {
            slot = TargetName(slot);
            // Any failed read, including a slot with nothing stored, yields null.
            if (!CredReadW(slot, 1, 0, out var p)) return null;
            // Records over 4096 bytes are rejected, and the finally block still frees the native
            // record.
            try { var c = Marshal.PtrToStructure<Credential>(p); if (c.length > 4096) throw new InvalidOperationException("Invalid OS key record");
                var b = new byte[(int)c.length]; Marshal.Copy(c.blob, b, 0, b.Length); return b; }
            finally { CredFree(p); }
        }
        public static bool Write(string slot, byte[] bytes)
        {
            // Empty payloads and payloads over 4096 bytes return false before any native memory is
            // allocated.
            slot = TargetName(slot); if (bytes == null || bytes.Length == 0 || bytes.Length > 4096) return false;
            var p = Marshal.AllocHGlobal(bytes.Length);
            try { Marshal.Copy(bytes, 0, p, bytes.Length);
                var c = new Credential { type = 1, target = slot, length = (uint)bytes.Length, blob = p, persist = 2, user = "ZALMEVEL Hub" };
                return CredWriteW(ref c, 0); }
            finally { for (int i = 0; i < bytes.Length; i++) Marshal.WriteByte(p, i, 0); Marshal.FreeHGlobal(p); }
        }
        public static bool Delete(string slot)
        {
            slot = TargetName(slot);
            // A failed delete with error 1168 still counts as success. SetLastError on the import
            // is what makes that code readable here.
            return CredDeleteW(slot, 1, 0) || Marshal.GetLastWin32Error() == 1168;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Credential { public uint flags, type; public string target, comment; public FileTime written; public uint length; public IntPtr blob; public uint persist, count; public IntPtr attributes; public string alias, user; }
        struct FileTime { public uint lo, hi; }
    }
}
