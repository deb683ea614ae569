using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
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
    /// <summary>
    /// Points the user's folders (AppSettings.Folder among them) at a temporary folder before any
    /// test runs, for .NET and for native libraries (ONNX Runtime keeps a cache under HOME).
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserFolders()
    {
        var home = Directory.CreateTempSubdirectory("sitefiler-home-").FullName;
        foreach (var (name, value) in new[] { ("HOME", home), ("XDG_DATA_HOME", System.IO.Path.Combine(home, "data")) })
        {
            Environment.SetEnvironmentVariable(name, value);
            if (!OperatingSystem.IsWindows()) SetNativeEnvironment(name, value, 1);
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(home, recursive: true);
    }

    [DllImport("libc.so.6", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);
}
