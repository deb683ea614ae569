using System.Runtime.CompilerServices;
using SiteFiler.Core;

namespace SiteFiler.Tests;

/// <summary>A temporary folder, deleted when the test ends.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("sitefiler-test-").FullName;

    /// <summary>Writes a file under the folder and returns a photo for it.</summary>
    public JobPhoto Photo(string name, string content = "pixels", string ocr = "", DateTimeOffset? taken = null)
    {
        var file = System.IO.Path.Combine(Path, name);
        File.WriteAllText(file, content);
        return new JobPhoto
        {
            SourcePath = file,
            FileName = name,
            SizeBytes = new FileInfo(file).Length,
            DateTaken = taken ?? new DateTimeOffset(2024, 3, 15, 10, 0, 0, TimeSpan.Zero),
            OcrText = ocr,
        };
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

internal static class TestSetup
{
    /// <summary>Points the user's folders (AppSettings.Folder among them) at a temporary folder before any test runs.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserFolders()
    {
        var home = Directory.CreateTempSubdirectory("sitefiler-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(home, "data"));
    }
}
