using SiteFiler.Core;

namespace SiteFiler.Tests;

public class GeoClusterEngineTests
{
    private static JobPhoto Photo(int day, int hour, double? latitude = null) => new()
    {
        SourcePath = $"/photos/{day}_{hour}.jpg",
        FileName = $"{day}_{hour}.jpg",
        DateTaken = new DateTimeOffset(new DateTime(2024, 3, day, hour, 0, 0, DateTimeKind.Local)),
        Latitude = latitude,
        Longitude = latitude is null ? null : -121.49,
    };

    [Fact]
    public void SitesApartAndOtherDaysMakeTheirOwnClustersAndUntaggedPhotosJoinTheNearestInTime()
    {
        var site1 = Photo(15, 9, 38.58);
        var site2 = Photo(15, 11, 38.589);  // 1 km north
        var untagged = Photo(15, 12);
        var nextDay = Photo(16, 9, 38.58);

        var clusters = GeoClusterEngine.ClusterPhotos([site1, site2, untagged, nextDay]);

        Assert.Equal(3, clusters.Count);
        var joined = Assert.Single(clusters, c => c.Photos.Contains(untagged));
        Assert.Equal([site2, untagged], joined.Photos);
        Assert.True(untagged.GpsInferredFromSession);
        Assert.Equal(joined.CenterLatitude, untagged.Latitude);
        Assert.DoesNotContain(clusters, c => c.Photos.Contains(site1) && c.Photos.Contains(nextDay));
    }

    [Fact]
    public void UntaggedPhotosMoreThanTheGapApartMakeTwoBins()
    {
        var clusters = GeoClusterEngine.ClusterPhotos([Photo(15, 8), Photo(15, 16)]);

        Assert.Equal(2, clusters.Count);
        Assert.All(clusters, c => Assert.Null(c.CenterLatitude));
    }
}
