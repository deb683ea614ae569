/*
 * Cleans up local copies of phone photos kept under a staging folder, by default inside the app
 * settings folder. Purge deletes the whole folder at once, while RemoveFiledCopies deletes single
 * staged files that lie inside the folder and whose filed copy exists with the same byte length.
 * File-system and permission errors are swallowed in both, so a failed delete leaves files behind
 * without an exception.
 */
using System.IO;

namespace SiteFiler.Core;

public static class PhoneStaging
{
    public static string DefaultRoot => Path.Combine(AppSettings.Folder, "PhoneStaging");

    /// <summary>
    /// Delete the staging folder and all pulled phone copies from this PC.
    /// </summary>
    public static void Purge(string? stagingRoot = null)
    {
        var root = stagingRoot ?? DefaultRoot;
        try
        {
            if (Directory.Exists(root))
            {
                // A missing folder is a no-op; an error partway through can leave part of the tree
                // in place.
                Directory.Delete(root, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Remove staging copies of photos that already have a filed copy of the same size.
    /// </summary>
    public static int RemoveFiledCopies(IEnumerable<JobPhoto> photos, string? stagingRoot = null)
    {
        // Trimming the separator and adding exactly one back means "...\PhoneStaging2\a.jpg" does
        // not pass as inside "...\PhoneStaging".
        var root = Path.GetFullPath(stagingRoot ?? DefaultRoot).TrimEnd(Path.DirectorySeparatorChar);
        var prefix = root + Path.DirectorySeparatorChar;
        var removed = 0;
        foreach (var photo in photos)
        {
            var filed = photo.FiledPath;
            var local = photo.LocalStagingPath;
            // Photos that were never filed or never staged are skipped.
            if (filed == null || local == null)
            {
                continue;
            }

            try
            {
                var localFull = Path.GetFullPath(local);
                // Only files under the staging root are ever deleted, so a LocalStagingPath
                // pointing elsewhere is left alone.
                if (!localFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var filedFull = Path.GetFullPath(filed);
                // When the filed path is the staged file itself, deleting it would lose the only
                // copy, so it is kept.
                if (string.Equals(localFull, filedFull, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!File.Exists(filed) || !File.Exists(localFull))
                {
                    continue;
                }

                // Copies count as the same by byte length alone; contents are not compared.
                var same = new FileInfo(filed).Length == new FileInfo(localFull).Length;
                if (!same)
                {
                    continue;
                }

                File.Delete(localFull);
                // The photo's LocalStagingPath is not cleared, and only files actually deleted are
                // counted.
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
            }
        }

        return removed;
    }
}
