/*
 * Declares the map contracts: a checked tile coordinate, an async reader that returns tile bytes
 * for such a coordinate, and an async call that turns a key reference into key bytes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalmevel.CentralHub.Maps
{
    public readonly struct TileAddress
    {
        public readonly int Zoom, X, Y;
        public TileAddress(int zoom, int x, int y)
        {
            // Rejects a zoom outside 0..24 and an x or y outside 0..2^zoom−1; at zoom 3, for
            // example, x and y must lie in 0..7.
            if (zoom < 0 || zoom > 24 || x < 0 || y < 0 || x >= (1 << zoom) || y >= (1 << zoom))
                throw new ArgumentOutOfRangeException(nameof(zoom), "Invalid tile coordinate");
            Zoom = zoom; X = x; Y = y;
        }
    }

    public interface IOfflineTileStore : IDisposable
    {
        Task<byte[]> ReadTileAsync(TileAddress address, CancellationToken cancellation);
    }

    public interface IDeviceKeyVault
    {
        Task<byte[]> UnwrapPackageKeyAsync(string keyReference, CancellationToken cancellation);
    }
}
