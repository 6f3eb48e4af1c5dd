/*
 * Keeps one native map renderer alive behind a lock, so renders run one at a time on thread-pool
 * workers and never share the native handle. The first Render creates the native instance. Without
 * an offline reader it is created with the session cookie; with one, it gets a callback that
 * native code calls for each resource URL, and the reader answers it. Later renders resend the
 * style and the selection only when they differ from the last values sent, then draw into a new
 * buffer and optionally query a tapped point. Failures come back as an error string on the
 * returned Frame rather than as exceptions. Dispose cancels native work at once and leaves
 * destruction to a worker that waits for the same lock.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Keeps one renderer and its slippy-map engine alive across pans and zooms.
    /// </summary>
    internal sealed class HubNativeTileSession : IDisposable
    {
        private const string Library = "ZalmevelNativeTiles";
        private readonly HubOfflineReader offline;
        /// <summary>
        /// Pins the offline reader so GCHandle.ToIntPtr can hand it to native code as the callback
        /// context, and ReadResource can turn that context back into the reader; Dispose frees it.
        /// </summary>
        private GCHandle readerHandle;
        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable and is not
        /// collected while native code can still call it.
        /// </summary>
        private static readonly ResourceCallback resourceCallback = ReadResource;
        /// <summary>
        /// Zero until the first Render creates the native instance. Dispose reads it outside the
        /// lock, so it is written with Interlocked.
        /// </summary>
        private nint handle;
        /// <summary>
        /// Used only when the native instance is created and cleared right after; the offline path
        /// passes null in its place.
        /// </summary>
        private string cookie;
        /// <summary>
        /// Last style sent to native code; Render compares against it to skip repeat calls.
        /// </summary>
        private string currentStyle;
        /// <summary>
        /// Last selection sent to native code; it is reset to null when the style changes so the
        /// selection is sent again.
        /// </summary>
        private string selection;
        /// <summary>
        /// Becomes 1 on the first Dispose and never goes back to 0; Render checks it so it stops
        /// early.
        /// </summary>
        private int disposed;
        private readonly object gate = new object();
        /// <summary>
        /// Pixel ratio, applied to both width and height when sizing the pixel buffer.
        /// </summary>
        private readonly int ratio;

        [DllImport(Library)]
        private static extern nint ZalmevelTilesCreate([MarshalAs(UnmanagedType.LPUTF8Str)] string style,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string cookie, int width, int height, int ratio);

        [DllImport(Library)]
        private static extern int ZalmevelTilesDraw(nint h, int width, int height,
            double lat, double lon, double zoom, [Out] byte[] pixels, int capacity);

        [DllImport(Library)]
        private static extern int ZalmevelTilesStyle(nint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);

        [DllImport(Library)]
        private static extern int ZalmevelTilesSelect(nint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);

        [DllImport(Library)]
        private static extern nint ZalmevelTilesQuery(nint h, double x, double y);

        [DllImport(Library)]
        private static extern nint ZalmevelTilesError();

        [DllImport(Library)]
        private static extern void ZalmevelTilesCancel(nint h);

        [DllImport(Library)]
        private static extern void ZalmevelTilesDestroy(nint h);

        [DllImport(Library)]
        private static extern nint ZalmevelTilesCreateWithProvider([MarshalAs(UnmanagedType.LPUTF8Str)] string style,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string cookie, int width, int height, int ratio,
            ResourceCallback callback, nint context);

        [DllImport(Library)]
        private static extern void ZalmevelTilesResourceComplete(ulong request, byte[] data, int length, int found);

        public sealed class Frame
        {
            public byte[] pixels;
            public string error;
            public string query;
            public int width;
            public int height;
            public int ratio;
            public double lat;
            public double lon;
            public double zoom;
        }

        public HubNativeTileSession(string sessionCookie, int pixelRatio, HubOfflineReader reader = null)
        {
            cookie = sessionCookie;
            ratio = pixelRatio;
            offline = reader;
            if (reader != null) readerHandle = GCHandle.Alloc(reader);
        }

        private static string Error()
        {
            // A zero error pointer gives a null string, so the generic message is used.
            return Marshal.PtrToStringUTF8(ZalmevelTilesError()) ?? "The native map could not render.";
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ResourceCallback(nint context, ulong request, nint url);

        private static void ReadResource(nint context, ulong request, nint pointer)
        {
            // Called by native code. The URL is copied into a managed string before the read moves
            // to a worker, so the native pointer is only used during this call.
            var reader = (HubOfflineReader)GCHandle.FromIntPtr(context).Target;
            var url = Marshal.PtrToStringUTF8(pointer);
            Task.Run(() =>
            {
                byte[] data = null;
                try
                {
                    data = reader.Read(url);
                    // The found flag is -1 when the reader has recorded an error, 0 when it
                    // returned no data, and 1 otherwise. For example, a 2,000-byte result with no
                    // reader error reports length 2000 and found 1.
                    ZalmevelTilesResourceComplete(request, data, data == null ? 0 : data.Length,
                        reader.Error != null ? -1 : data == null ? 0 : 1);
                }
                finally
                {
                    // Clears the managed copy of the resource once the completion call has
                    // returned.
                    if (data != null) Array.Clear(data, 0, data.Length);
                }
            });
        }

        /// <summary>Renders on a worker without touching Unity objects or blocking the game loop.</summary>
        public Task<Frame> Render(string style, string selected, int width, int height,
            double lat, double lon, double zoom, double? tapX, double? tapY)
        {
            return Task.Run(() =>
            {
                // The lock makes renders, and the destruction in Dispose, run one at a time
                // against the same handle.
                lock (gate)
                {
                    var frame = new Frame
                    {
                        width = width, height = height, ratio = ratio,
                        lat = lat, lon = lon, zoom = zoom,
                    };
                    try
                    {
                        // After Dispose the frame comes back with neither pixels nor an error.
                        if (Volatile.Read(ref disposed) != 0) return frame;
                        if (handle == IntPtr.Zero)
                        {
                            var created = offline == null
                                ? ZalmevelTilesCreate(style, cookie, width, height, ratio)
                                : ZalmevelTilesCreateWithProvider(style, null, width, height, ratio,
                                    resourceCallback, GCHandle.ToIntPtr(readerHandle));
                            if (created == IntPtr.Zero) throw new InvalidOperationException(Error());
                            Interlocked.Exchange(ref handle, created);
                            cookie = null;
                            currentStyle = style;
                            // Dispose may have run while the instance was being created. The frame
                            // is returned empty, and Dispose's worker destroys the handle once the
                            // lock is released.
                            if (Volatile.Read(ref disposed) != 0) return frame;
                        }
                        if (currentStyle != style)
                        {
                            if (ZalmevelTilesStyle(handle, style) == 0) throw new InvalidOperationException(Error());
                            currentStyle = style;
                            // Clearing the selection forces the next step to send it again under
                            // the new style.
                            selection = null;
                        }
                        if (selection != selected)
                        {
                            if (ZalmevelTilesSelect(handle, selected) == 0) throw new InvalidOperationException(Error());
                            selection = selected;
                        }
                        // Four bytes per pixel at the scaled size. For example, 256 by 256 at
                        // ratio 2 gives 256*256*2*2*4 = 1,048,576 bytes. If the product overflows,
                        // `checked` throws, and the catch below turns that into the frame's error.
                        frame.pixels = new byte[checked(width * height * ratio * ratio * 4)];
                        // The draw counts as successful only when it reports exactly the buffer
                        // length.
                        if (ZalmevelTilesDraw(handle, width, height, lat, lon, zoom, frame.pixels, frame.pixels.Length)
                            != frame.pixels.Length) throw new InvalidOperationException(Error());
                        // An error the offline reader recorded while serving resources fails the
                        // frame even if the draw succeeded.
                        if (offline?.Error != null) throw new InvalidOperationException(offline.Error);
                        // Only tapX is tested, so callers must pass tapY whenever they pass tapX.
                        if (tapX != null)
                            frame.query = Marshal.PtrToStringUTF8(ZalmevelTilesQuery(handle, tapX.Value, tapY.Value));
                    }
                    catch (Exception error)
                    {
                        // On any failure the pixels are dropped. A missing native library gets a
                        // fixed platform message; anything else passes its own message through.
                        frame.pixels = null;
                        frame.error = error is DllNotFoundException
                            ? "The native map engine is unavailable on this platform. Mac Maps requires macOS 14.3 or later."
                            : error.Message;
                    }
                    return frame;
                }
            });
        }

        /// <summary>Disposes without blocking. Any pending work finishes, then its result is discarded.</summary>
        public void Dispose()
        {
            // Only the first call continues, so repeated Dispose calls do nothing.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Comparing zero with zero reads the handle atomically without changing it.
            var h = Interlocked.CompareExchange(ref handle, IntPtr.Zero, IntPtr.Zero);
            // Cancel runs outside the lock so that a render blocked in native code can return.
            if (h != IntPtr.Zero) ZalmevelTilesCancel(h);
            // Destruction waits on the lock, so it never overlaps a render, and the caller does
            // not block.
            Task.Run(() =>
            {
                lock (gate)
                {
                    var native = Interlocked.Exchange(ref handle, IntPtr.Zero);
                    if (native != IntPtr.Zero) ZalmevelTilesDestroy(native);
                    if (readerHandle.IsAllocated) readerHandle.Free();
                    offline?.Dispose();
                    cookie = null;
                }
            });
        }
    }
}
