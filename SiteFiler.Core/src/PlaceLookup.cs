using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SiteFiler.Core;

/// <summary>
/// Offline reverse geocoding for the event <i>folder</i> name: populated places are
/// bundled as a gzip TSV (name, region, lat, lon) and searched nearest-first by
/// haversine distance.
/// </summary>
public static class PlaceLookup
{
    private const string ResourceName = "SiteFiler.Core.places.tsv.gz";
    private const double MetersPerDegreeLatitude = 111320.0;

    private static readonly Lazy<PlaceTable> Table = new(Load);

    /// <summary>Number of loaded place entries (0 if the resource is missing).</summary>
    public static int Count => Table.Value.Names.Length;

    /// <summary>
    /// Nearest populated place to the coordinate, formatted as a folder-safe
    /// stem ("Name_Region", or just "Name" when no region is known), or null when
    /// nothing populated is within maxMeters or the coordinate is missing (NaN).
    /// </summary>
    public static string? NearestPlaceName(double latitude, double longitude, double maxMeters = 40000.0)
    {
        var table = Table.Value;
        // NaN marks a missing coordinate; an empty table comes from a missing or unreadable
        // resource.
        if (table.Names.Length == 0 || double.IsNaN(latitude) || double.IsNaN(longitude)) return null;

        // The search window is a band of latitude. A degree of latitude is about the same length
        // everywhere, so 40,000 m gives about 0.36°. Longitude is not narrowed here and is settled
        // only by the haversine distance.
        var degreeWindow = maxMeters / MetersPerDegreeLatitude;
        // Binary search over the latitudes, so this relies on the bundled rows being in ascending
        // latitude order.
        var start = LowerBound(table.Latitudes, (float)(latitude - degreeWindow));
        var best = -1;
        var bestDistance = maxMeters;

        for (var i = start; i < table.Latitudes.Length && table.Latitudes[i] <= latitude + degreeWindow; i++)
        {
            var distance = GeoClusterEngine.HaversineMeters(latitude, longitude, table.Latitudes[i], table.Longitudes[i]);
            // A strict comparison keeps the first of two equally distant places, and a place
            // exactly at maxMeters is never chosen.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        if (best < 0) return null;

        var name = table.Names[best].Replace(' ', '_');
        return string.IsNullOrEmpty(table.Regions[best]) ? name : name + "_" + table.Regions[best];
    }

    private sealed record PlaceTable(string[] Names, string[] Regions, float[] Latitudes, float[] Longitudes);

    private static int LowerBound(float[] sorted, float value)
    {
        int lo = 0, hi = sorted.Length;
        while (lo < hi)
        {
            // The unsigned shift keeps the midpoint from overflowing when lo + hi is large.
            var mid = (lo + hi) >>> 1;
            if (sorted[mid] < value) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    private static PlaceTable Load()
    {
        var names = new List<string>(180_000);
        var regions = new List<string>(180_000);
        var lats = new List<float>(180_000);
        var lons = new List<float>(180_000);
        try
        {
            using var resource = typeof(PlaceLookup).Assembly.GetManifestResourceStream(ResourceName);
            if (resource is not null)
            {
                using var gzip = new GZipStream(resource, CompressionMode.Decompress);
                using var reader = new StreamReader(gzip, Encoding.UTF8);
                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    var parts = line.Split('\t');
                    if (parts.Length < 4) continue;
                    if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)) continue;
                    if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) continue;
                    names.Add(parts[0]);
                    // Region strings repeat across many rows, so interning shares one instance per
                    // distinct region.
                    regions.Add(string.Intern(parts[1]));
                    lats.Add(lat);
                    lons.Add(lon);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // A stream that breaks partway through yields an empty table rather than a partial
            // one, so lookups then return null.
            names.Clear();
            regions.Clear();
            lats.Clear();
            lons.Clear();
        }
        return new PlaceTable(names.ToArray(), regions.ToArray(), lats.ToArray(), lons.ToArray());
    }
}
