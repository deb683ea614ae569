using SiteFiler.Core;

namespace SiteFiler.Tests;

public class GhostCatalogTests
{
    private static CatalogRecord Record(string id, int day, string ocr = "", string tag = "", ContractorDocKind kind = ContractorDocKind.SitePhoto,
        string customer = "Smith", PhotoCategory category = PhotoCategory.Misc) => new()
    {
        Id = id,
        FileName = id + ".jpg",
        FiledPath = "/out/" + id + ".jpg",
        CustomerName = customer,
        JobName = "Deck",
        CustomerAddress = "",
        DateFolder = "",
        DateTaken = new DateTimeOffset(2024, 3, day, 9, 0, 0, TimeSpan.Zero),
        OcrText = ocr,
        Tags = tag == "" ? [] : [tag],
        DocKind = kind,
        Category = category,
    };

    private static GhostCatalog Catalog(params CatalogRecord[] records)
    {
        var catalog = new GhostCatalog();
        catalog.UpsertRange(records);
        return catalog;
    }

    [Fact]
    public void TextInThePhotoOutranksATag()
    {
        var catalog = Catalog(Record("tagged", 20, tag: "Rebar"), Record("read", 1, ocr: "rebar before pour"));

        Assert.Equal(["read", "tagged"], catalog.Search("rebar").Select(r => r.Id));
    }

    [Fact]
    public void FiltersNarrowTheResultsAndAnEmptyQueryListsNewestFirst()
    {
        var catalog = Catalog(
            Record("permit", 1, kind: ContractorDocKind.PermitCard),
            Record("jones", 2, customer: "Jones"),
            Record("food", 3, category: PhotoCategory.Food));

        Assert.Equal(["food", "jones", "permit"], catalog.Search("").Select(r => r.Id));
        Assert.Equal(["permit"], catalog.Search("", kindFilter: ContractorDocKind.PermitCard).Select(r => r.Id));
        Assert.Equal(["jones"], catalog.Search("", customerFilter: "jones").Select(r => r.Id));
        Assert.Equal(3, catalog.Search("", customerFilter: "All Customers").Count);
        Assert.Equal(["food"], catalog.Search("", categoryFilter: PhotoCategory.Food).Select(r => r.Id));
    }

    [Fact]
    public void LoadingADamagedFileLeavesTheCatalogEmpty()
    {
        using var tmp = new TempDir();
        var path = Path.Combine(tmp.Path, "ghost_catalog.json");
        File.WriteAllText(path, "[{\"Id\":");
        var catalog = Catalog(Record("kept", 1));

        catalog.Load(path);

        Assert.Equal(0, catalog.Count);
    }
}
