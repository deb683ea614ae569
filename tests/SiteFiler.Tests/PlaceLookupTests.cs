/*
 * Checks that coordinates near a listed place return its name and open ocean returns null.
 */
using SiteFiler.Core;

namespace SiteFiler.Tests;

public class PlaceLookupTests
{
    [Fact]
    public void NearestPlaceNamesAListedPlaceNearbyAndNothingInMidOcean()
    {
        Assert.Equal("Salt_Lake_City_UT", PlaceLookup.NearestPlaceName(40.79, -111.93));
        Assert.Null(PlaceLookup.NearestPlaceName(0.0, -140.0));
    }
}
