/*
 * Groups job photos into clusters per local calendar day and measures great-circle distances.
 * ClusterPhotos sorts photos by time, then runs three passes for each day. GPS-tagged photos join
 * the nearest center within the radius or start a cluster. Untagged photos join the cluster
 * holding the photo closest in time within the gap limit, and the rest are binned into time
 * sessions. The second pass writes coordinates and GpsInferredFromSession back onto the JobPhoto
 * objects it places, so the caller's photos change.
 */
namespace SiteFiler.Core
{
    public static class GeoClusterEngine
    {
        private const double EarthRadiusMeters = 6371000.0;

        /// <summary>
        /// Haversine distance in meters between two coordinates.
        /// </summary>
        public static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
        {
            // Haversine formula on a sphere of 6371 km; for example, points 0.001 degree of
            // latitude apart give about 1.745e-5 radians, or roughly 111 m.
            double dLat = DegreesToRadians(lat2 - lat1);
            double dLon = DegreesToRadians(lon2 - lon1);
            double a = (Math.Sin(dLat / 2) * Math.Sin(dLat / 2)) +
                       (Math.Cos(DegreesToRadians(lat1)) * Math.Cos(DegreesToRadians(lat2)) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2));
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return EarthRadiusMeters * c;
        }

        /// <summary>
        /// Groups photos into daily clusters.
        /// Tight spatial clusters are computed within same-day buckets.
        /// Photos missing GPS are bucketed by time.
        /// </summary>
        public static IReadOnlyList<PhotoCluster> ClusterPhotos(
            IEnumerable<JobPhoto> photos,
            double clusterRadiusMeters = 160.0,
            double workdayGapHours = 6.0)
        {
            // Sorting first makes GroupBy yield days in ascending order and makes each pass visit
            // photos oldest first, which decides which photo seeds a cluster.
            var sortedPhotos = photos.OrderBy(p => p.DateTaken).ToList();
            var clusters = new List<PhotoCluster>();

            // Group by local calendar date
            var byDate = sortedPhotos.GroupBy(p => DateOnly.FromDateTime(p.DateTaken.ToLocalTime().DateTime));

            foreach (var dayGroup in byDate)
            {
                var dayPhotos = dayGroup.ToList();
                // Photos whose coordinates were inferred earlier are treated as untagged, so they
                // are placed again instead of seeding clusters; the two filters split the day with
                // no overlap.
                var dayGps = dayPhotos.Where(p => p.HasGps && !p.GpsInferredFromSession).ToList();
                var dayTimeOnly = dayPhotos.Where(p => !p.HasGps || p.GpsInferredFromSession).ToList();

                var dayClusters = new List<PhotoCluster>();

                // Pass 1: Spatial clustering of original GPS photos for this date
                foreach (var p in dayGps)
                {
                    double lat = p.Latitude!.Value;
                    double lon = p.Longitude!.Value;

                    PhotoCluster? bestMatch = null;
                    double bestDist = double.MaxValue;

                    // Picks the closest center within clusterRadiusMeters; centers move as photos
                    // join, so the result depends on arrival order.
                    foreach (var cluster in dayClusters)
                    {
                        if (cluster.CenterLatitude != null && cluster.CenterLongitude != null)
                        {
                            double dist = HaversineMeters(lat, lon, cluster.CenterLatitude.Value, cluster.CenterLongitude.Value);
                            if (dist <= clusterRadiusMeters && dist < bestDist)
                            {
                                bestDist = dist;
                                bestMatch = cluster;
                            }
                        }
                    }

                    if (bestMatch == null)
                    {
                        // A single-photo cluster starts with the same 15 m floor that
                        // RecomputeCentroidAndRadius applies.
                        var newCluster = new PhotoCluster
                        {
                            Date = dayGroup.Key,
                            CenterLatitude = lat,
                            CenterLongitude = lon,
                            RadiusMeters = 15.0
                        };
                        newCluster.Photos.Add(p);
                        dayClusters.Add(newCluster);
                    }
                    else
                    {
                        bestMatch.Photos.Add(p);
                        // The center becomes the plain mean of member coordinates, so later photos
                        // compare against the updated position.
                        RecomputeCentroidAndRadius(bestMatch);
                    }
                }

                // Pass 2: Assign untagged photos to nearest spatial cluster via time-gap proximity
                var untaggedPhotos = new List<JobPhoto>();
                foreach (var p in dayTimeOnly)
                {
                    PhotoCluster? nearest = null;
                    TimeSpan nearestGap = TimeSpan.MaxValue;

                    // Only spatial clusters exist here, and photos absorbed earlier in this pass
                    // count as neighbors; a 14:00 photo against members at 09:00 and 13:30 sees
                    // gaps of 5 h and 30 min and picks the 13:30 cluster.
                    foreach (var cluster in dayClusters)
                    {
                        foreach (var cp in cluster.Photos)
                        {
                            var gap = (p.DateTaken - cp.DateTaken).Duration();
                            if (gap <= TimeSpan.FromHours(workdayGapHours) && gap < nearestGap)
                            {
                                nearestGap = gap;
                                nearest = cluster;
                            }
                        }
                    }

                    if (nearest != null)
                    {
                        // Absorb GPS and add to spatial cluster
                        p.Latitude = nearest.CenterLatitude;
                        p.Longitude = nearest.CenterLongitude;
                        // Spatial clusters always have a center, so the flag is set to true here.
                        p.GpsInferredFromSession = nearest.CenterLatitude.HasValue;
                        nearest.Photos.Add(p);
                    }
                    else
                    {
                        untaggedPhotos.Add(p);
                    }
                }

                // Pass 3: Bundle completely un-tagged photos into chronological no-GPS session bins
                if (untaggedPhotos.Count > 0)
                {
                    PhotoCluster? currentSessionBin = null;
                    DateTimeOffset? lastPhotoTime = null;

                    foreach (var p in untaggedPhotos.OrderBy(p => p.DateTaken))
                    {
                        // A new bin starts for the first photo or when the gap from the previous
                        // photo exceeds workdayGapHours; with 6 h, photos at 08:00, 10:00 and
                        // 17:00 form two bins.
                        if (currentSessionBin == null || (lastPhotoTime.HasValue && (p.DateTaken - lastPhotoTime.Value).Duration() > TimeSpan.FromHours(workdayGapHours)))
                        {
                            currentSessionBin = new PhotoCluster
                            {
                                Date = dayGroup.Key,
                                CenterLatitude = null,
                                CenterLongitude = null,
                                RadiusMeters = 0
                            };
                            dayClusters.Add(currentSessionBin);
                        }
                        currentSessionBin.Photos.Add(p);
                        lastPhotoTime = p.DateTaken;
                    }
                }

                // Sort photos in each cluster for this date
                foreach (var cluster in dayClusters)
                {
                    // The second pass appends photos out of time order, so each cluster is
                    // re-sorted oldest first.
                    cluster.Photos.Sort((a, b) => a.DateTaken.CompareTo(b.DateTaken));
                    clusters.Add(cluster);
                }
            }

            // Sort by largest number of photos first, then by most recent date
            return clusters.OrderByDescending(c => c.Photos.Count).ThenByDescending(c => c.Date).ToArray();
        }

        /// <summary>
        /// Averages latitude and longitude arithmetically and sets the radius to the farthest
        /// member's distance from that mean, never below 15 m; leaves the cluster unchanged if no
        /// member has original GPS.
        /// </summary>
        private static void RecomputeCentroidAndRadius(PhotoCluster cluster)
        {
            var gpsPhotos = cluster.Photos.Where(p => p.Latitude.HasValue && p.Longitude.HasValue && !p.GpsInferredFromSession).ToList();
            if (gpsPhotos.Count == 0) return;

            double avgLat = gpsPhotos.Average(p => p.Latitude!.Value);
            double avgLon = gpsPhotos.Average(p => p.Longitude!.Value);
            cluster.CenterLatitude = avgLat;
            cluster.CenterLongitude = avgLon;

            double maxDist = 15.0;
            foreach (var p in gpsPhotos)
            {
                double dist = HaversineMeters(avgLat, avgLon, p.Latitude!.Value, p.Longitude!.Value);
                if (dist > maxDist) maxDist = dist;
            }
            cluster.RadiusMeters = maxDist;
        }

        private static double DegreesToRadians(double deg) => deg * (Math.PI / 180.0);
    }
}
