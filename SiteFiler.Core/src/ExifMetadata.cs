/*
 * Holds values read from a photo's EXIF headers and decides whether its coordinates count as a
 * usable GPS fix.
 */
namespace SiteFiler.Core
{
    /// <summary>
    /// Structural payload extracted from contractor photo headers (EXIF IFD-0/GPS).
    /// </summary>
    public sealed record ExifMetadata(
        DateTimeOffset? DateTaken,
        double? Latitude,
        double? Longitude,
        string? CameraModel,
        string? Resolution,
        string? EmbeddedComment)
    {
        /// <summary>
        /// Rejects out-of-range values and fixes near 0,0; for example (0.00005, 0.00003) fails
        /// because neither axis exceeds 0.0001.
        /// </summary>
        public bool HasGps => Latitude.HasValue && Longitude.HasValue && Math.Abs(Latitude.Value) <= 90.0 && Math.Abs(Longitude.Value) <= 180.0 && (Math.Abs(Latitude.Value) > 0.0001 || Math.Abs(Longitude.Value) > 0.0001);

        public string GpsLabel => HasGps ? $"{Latitude!.Value:F5}, {Longitude!.Value:F5}" : "No GPS tag";
    }
}
