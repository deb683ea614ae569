using SiteFiler.Core;

namespace SiteFiler.Tests;

public class PhoneStagingAndSettingsTests
{
    [Fact]
    public void OnlyStagedCopiesInsideTheRootWithAFiledCopyOfTheSameSizeAreRemoved()
    {
        using var tmp = new TempDir();
        var root = Path.Combine(tmp.Path, "PhoneStaging");
        JobPhoto Staged(string folder, string name, string staged, string filed)
        {
            Directory.CreateDirectory(folder);
            var local = Path.Combine(folder, name);
            File.WriteAllText(local, staged);
            var filedPhoto = tmp.Photo("filed_" + name, filed);
            return new JobPhoto { SourcePath = "/phone/" + name, FileName = name, LocalStagingPath = local, FiledPath = filedPhoto.SourcePath };
        }

        var same = Staged(root, "a.jpg", "12345", "54321");
        var resized = Staged(root, "b.jpg", "12345", "123");
        var outside = Staged(Path.Combine(tmp.Path, "PhoneStaging2"), "c.jpg", "12345", "54321");

        Assert.Equal(1, PhoneStaging.RemoveFiledCopies([same, resized, outside], root));
        Assert.False(File.Exists(same.LocalStagingPath));
        Assert.True(File.Exists(resized.LocalStagingPath));
        Assert.True(File.Exists(outside.LocalStagingPath));
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        Assert.StartsWith(Path.GetTempPath(), AppSettings.Folder);
        var settings = AppSettings.Load();
        settings.ClusterRadiusMeters = 321;

        settings.Save();

        Assert.Equal(321, AppSettings.Load().ClusterRadiusMeters);
    }
}
