/*
 * Files photos through PhotoFiler.FileClustersAsync into temporary folders and checks the results
 * on disk: the Events/customer/date folder, the saved catalog, manifest, photo sheet and OCR
 * sidecar, duplicate skipping and renaming on repeat runs, and both category layouts. Each test
 * builds a PhotoCluster from files made by TempDir.Photo, files it through one helper, then
 * inspects the output.
 */
using SiteFiler.Core;

namespace SiteFiler.Tests;

public class PhotoFilerTests
{
    /// <summary>
    /// Each call gets a fresh GhostCatalog, so repeated calls share nothing through that argument;
    /// mode defaults to None.
    /// </summary>
    private static Task<FilingSummary> FileClusterAsync(PhotoCluster cluster, string output, CategoryFolderMode mode = CategoryFolderMode.None)
        => PhotoFiler.FileClustersAsync([cluster], output, new GhostCatalog(), true, true, null, CancellationToken.None, mode);

    [Fact]
    public async Task FiledPhotosLandInTheClusterFolderAndTheSavedCatalogFindsThem()
    {
        using var tmp = new TempDir();
        // The cluster date and CustomCustomerFolder together produce the Events/Smith/yyyy-MM-dd
        // folder checked below.
        var cluster = new PhotoCluster { Date = new DateOnly(2024, 3, 15), CustomCustomerFolder = "Smith" };
        cluster.Photos.Add(tmp.Photo("a.jpg", "first"));
        // Only b.jpg has OCR text, so a lowercase search for lumber must match exactly this one
        // photo.
        cluster.Photos.Add(tmp.Photo("b.jpg", "second", ocr: "Lumber delivery for the deck"));
        var output = Path.Combine(tmp.Path, "out");

        var summary = await FileClusterAsync(cluster, output);

        var folder = Path.Combine(output, "Events", "Smith", "2024-03-15");
        Assert.Equal(2, summary.PhotosCopied);
        Assert.True(File.Exists(Path.Combine(folder, "a.jpg")));
        var catalog = new GhostCatalog();
        // The catalog is reloaded from ghost_catalog.json at the output root, not taken from the
        // object passed to the filer.
        catalog.Load(Path.Combine(output, "ghost_catalog.json"));
        var hit = Assert.Single(catalog.Search("lumber"));
        Assert.Equal(Path.Combine(folder, "b.jpg"), hit.FiledPath);
        Assert.True(File.Exists(Path.Combine(folder, "job_manifest.json")));
        Assert.True(File.Exists(Path.Combine(folder, "Job_Photo_Sheet.html")));
        // The OCR sidecar is named after the filed photo with .ocr.txt appended.
        Assert.Equal("Lumber delivery for the deck", File.ReadAllText(Path.Combine(folder, "b.jpg.ocr.txt")));
    }

    [Fact]
    public async Task ASecondRunSkipsTheSamePhotoAndRenamesADifferentOneOfTheSameName()
    {
        using var tmp = new TempDir();
        using var other = new TempDir();
        var output = Path.Combine(tmp.Path, "out");
        var cluster = new PhotoCluster { Date = new DateOnly(2024, 3, 15), CustomCustomerFolder = "Smith" };
        cluster.Photos.Add(tmp.Photo("a.jpg", "first"));
        await FileClusterAsync(cluster, output);

        // Refiling the same source file copies nothing and counts one duplicate.
        var again = await FileClusterAsync(cluster, output);
        var clash = new PhotoCluster { Date = new DateOnly(2024, 3, 15), CustomCustomerFolder = "Smith" };
        // Different content under the same name is renamed to a_2.jpg rather than overwriting.
        clash.Photos.Add(other.Photo("a.jpg", "another picture"));
        await FileClusterAsync(clash, output);

        Assert.Equal((0, 1), (again.PhotosCopied, again.DuplicatesSkipped));
        Assert.Equal("another picture", File.ReadAllText(Path.Combine(output, "Events", "Smith", "2024-03-15", "a_2.jpg")));
    }

    [Fact]
    public async Task CategoryFolderModesPlaceFilesAsDescribed()
    {
        using var tmp = new TempDir();
        foreach (var (mode, expected) in new[]
        {
            (CategoryFolderMode.InsideEvent, Path.Combine("Events", "Smith", "2024-03-15", "Food", "a.jpg")),
            (CategoryFolderMode.CategoryFirst, Path.Combine("Food", "Events", "Smith", "2024-03-15", "a.jpg")),
        })
        {
            var cluster = new PhotoCluster { Date = new DateOnly(2024, 3, 15), CustomCustomerFolder = "Smith" };
            var photo = tmp.Photo("a.jpg");
            photo.Category = PhotoCategory.Food;
            cluster.Photos.Add(photo);
            // Each mode gets its own output folder, so the runs never see each other's files.
            var output = Path.Combine(tmp.Path, mode.ToString());

            await FileClusterAsync(cluster, output, mode);

            Assert.Equal(Path.Combine(output, expected), photo.FiledPath);
            Assert.True(File.Exists(photo.FiledPath));
        }
    }
}
