using SiteFiler.Core;

namespace SiteFiler.Tests;

public class PhotoCategorizerTests
{
    private static byte[] Solid(byte r, byte g, byte b)
    {
        var rgb = new byte[PhotoCategorizer.ImageSize * PhotoCategorizer.ImageSize * 3];
        for (var i = 0; i < rgb.Length; i += 3) (rgb[i], rgb[i + 1], rgb[i + 2]) = (r, g, b);
        return rgb;
    }

    [Fact]
    public async Task TheBundledModelSortsPhotosByTheirPicture()
    {
        using var tmp = new TempDir();
        var grass = tmp.Photo("IMG_0001.jpg");
        var orange = tmp.Photo("IMG_0002.jpg");
        var screenshot = tmp.Photo("Screenshot_20240315.png");
        var pictures = new Dictionary<string, byte[]>
        {
            [grass.SourcePath] = Solid(80, 150, 60),
            [orange.SourcePath] = Solid(235, 125, 35),
            [screenshot.SourcePath] = Solid(80, 150, 60),
        };

        var usedModel = await PhotoCategorizer.RunBatchAsync([grass, orange, screenshot], path => pictures[path], null, CancellationToken.None);

        Assert.True(usedModel);
        Assert.Equal(PhotoCategory.Scenery, grass.Category);
        Assert.Equal(PhotoCategory.Food, orange.Category);
        Assert.Equal(PhotoCategory.Screenshots, screenshot.Category);
    }
}
