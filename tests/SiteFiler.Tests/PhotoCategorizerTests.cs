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

    [Fact]
    public void ScreenshotNamesWinAndPaperworkIsDocumentsUnlessThePictureIsSpecific()
    {
        var screenshot = new JobPhoto { SourcePath = "/s.png", FileName = "Screenshot_1.png", DocKind = ContractorDocKind.PermitCard };
        var permit = new JobPhoto { SourcePath = "/p.jpg", FileName = "IMG_1.jpg", DocKind = ContractorDocKind.PermitCard };

        Assert.Equal(PhotoCategory.Screenshots, PhotoCategorizer.Decide(screenshot, PhotoCategory.Food));
        Assert.Equal(PhotoCategory.Documents, PhotoCategorizer.Decide(permit, null));
        Assert.Equal(PhotoCategory.Documents, PhotoCategorizer.Decide(permit, PhotoCategory.Misc));
        Assert.Equal(PhotoCategory.Food, PhotoCategorizer.Decide(permit, PhotoCategory.Food));
    }
}
