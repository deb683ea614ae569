using SiteFiler.Core;

namespace SiteFiler.Tests;

public class PhotoFilerTests
{
    private static Task<FilingSummary> File(PhotoCluster cluster, string output, CategoryFolderMode mode = CategoryFolderMode.None)
        => PhotoFiler.FileClustersAsync([cluster], output, new GhostCatalog(), true, true, null, CancellationToken.None, mode);

    [Fact]
    public async Task FiledPhotosLandInTheClusterFolderAndTheSavedCatalogFindsThem()
    {
        using var tmp = new TempDir();
        var cluster = new PhotoCluster { Date = new DateOnly(2024, 3, 15), CustomCustomerFolder = "Smith" };
        cluster.Photos.Add(tmp.Photo("a.jpg", "first"));
        cluster.Photos.Add(tmp.Photo("b.jpg", "second", ocr: "Lumber delivery for the deck"));
        var output = Path.Combine(tmp.Path, "out");

        var summary = await File(cluster, output);

        var folder = Path.Combine(output, "Events", "Smith", "2024-03-15");
        Assert.Equal(2, summary.PhotosCopied);
        Assert.True(System.IO.File.Exists(Path.Combine(folder, "a.jpg")));
        var catalog = new GhostCatalog();
        catalog.Load(Path.Combine(output, "ghost_catalog.json"));
        var hit = Assert.Single(catalog.Search("lumber"));
        Assert.Equal(Path.Combine(folder, "b.jpg"), hit.FiledPath);
    }
}
