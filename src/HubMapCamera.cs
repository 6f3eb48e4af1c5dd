using System;

namespace Zalmevel.CentralHub {
/// <summary>
/// Web-Mercator world coordinates: x and y run 0..1 from the antimeridian west and from the
/// northern latitude limit, and one world unit is 512 pixels at zoom 0.
/// </summary>
public static class HubMapCamera {
    internal const double LatitudeLimit = 85.05112878;

    public static double X(double lon) => (lon + 180) / 360;

    /// <summary>Latitude is clamped to the Mercator limit, where y reaches 0 or 1.</summary>
    public static double Y(double lat) {
        double sin = Math.Sin(Math.Max(-LatitudeLimit, Math.Min(LatitudeLimit, lat)) * Math.PI / 180);
        return .5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI);
    }

    /// <summary>
    /// x is wrapped into 0..1 first, so Longitude(X(lon)) brings any longitude back into -180..180;
    /// for example 190 becomes -170.
    /// </summary>
    public static double Longitude(double x) => (x - Math.Floor(x)) * 360 - 180;

    public static double Latitude(double y) => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y))) * 180 / Math.PI;

    /// <summary>Pixels per world unit: 512 at zoom 0, doubling with each level.</summary>
    public static double Scale(double zoom) => 512 * Math.Pow(2, zoom);

    /// <summary>
    /// The shortest way across the world in x, between -0.5 and 0.5: a step of 0.9 east is the same
    /// place as 0.1 west across the antimeridian.
    /// </summary>
    public static double WrappedOffset(double dx) => dx - Math.Floor(dx + .5);
}
}
