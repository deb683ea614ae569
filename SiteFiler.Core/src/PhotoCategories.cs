/*
 * A fixed list of the eight photo categories, in order from People to Misc.
 */
namespace SiteFiler.Core;

public static class PhotoCategories
{
    public static IReadOnlyList<PhotoCategory> All { get; } =
    [
        PhotoCategory.People,
        PhotoCategory.Pets,
        PhotoCategory.Scenery,
        PhotoCategory.Food,
        PhotoCategory.Art,
        PhotoCategory.Documents,
        PhotoCategory.Screenshots,
        PhotoCategory.Misc,
    ];
}
