using Rivets.Licensing;
using SiteFiler.Core;

// The private half of this key was never kept, so no token verifies against it.
const string PublicKeyPem = """
    -----BEGIN PUBLIC KEY-----
    MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmCc7CF4UK57ULcdG+DNtBAvMRXu3
    gnTiHSGG20304FYhRLfBLk2YsySAc8bQr2xMIWjsUC8m31Enf7OR+Y1kIA==
    -----END PUBLIC KEY-----
    """;

var product = new LicenseProduct(
    ProductId: "PhotoOffload",
    DisplayName: "Photo Offload",
    ServerUrl: Environment.GetEnvironmentVariable("SITEFILER_LICENSE_SERVER") ?? "https://license.example",
    PublicKeyPem: PublicKeyPem,
    StorageFolder: AppSettings.Folder);
using var license = new LicenseClient(product);
var ct = CancellationToken.None;
var progress = new ConsoleProgress();

try
{
    switch (args.FirstOrDefault())
    {
        case "status":
            PrintStatus(license.Current());
            return 0;
        case "activate" when args.Length > 1:
            var version = typeof(ConsoleProgress).Assembly.GetName().Version?.ToString() ?? "1.0.0";
            PrintStatus(await license.ActivateAsync(args[1], Environment.MachineName, version, ct));
            return 0;
        case "link" when args.Length > 1:
            PrintStatus(license.ActivateGalviNorCompanion(args[1], args.Length > 2 ? args[2] : ""));
            return 0;
        case "refresh":
            PrintStatus(await license.RefreshAsync(ct));
            return 0;
        case "phone" when args.Length > 1:
            PrintStatus(await license.RegisterPhoneAsync(args[1], args.Length > 2 ? args[2] : "", ct));
            return 0;
        case "deactivate":
            await license.DeactivateAsync(ct);
            Console.WriteLine("Deactivated.");
            return 0;
        case "file" when args.Length > 1:
        case "search":
        case "purge":
            var status = license.Current();
            if (license.NeedsRefresh(status))
            {
                try { status = await license.RefreshAsync(ct); } catch (LicenseException) { }
            }
            if (!status.IsActive)
            {
                Console.WriteLine(status.Message);
                return 1;
            }
            if (args[0] == "file") await FileAsync(args[1], args.Length > 2 ? args[2] : null);
            else if (args[0] == "search") Search(string.Join(' ', args.Skip(1)));
            else
            {
                PhoneStaging.Purge();
                Console.WriteLine("Deleted the phone staging folder " + PhoneStaging.DefaultRoot);
            }
            return 0;
        default:
            Console.WriteLine("""
                Usage: SiteFiler status
                       SiteFiler activate KEY
                       SiteFiler link EMAIL [COMPANY]
                       SiteFiler refresh
                       SiteFiler phone PHONE-ID [LABEL]
                       SiteFiler deactivate
                       SiteFiler file FOLDER [OUTPUT]
                       SiteFiler search [WORDS...]
                       SiteFiler purge
                """);
            return 1;
    }
}
catch (LicenseException ex)
{
    Console.WriteLine($"{ex.Code}: {ex.Message}");
    return 1;
}

void PrintStatus(LicenseStatus status)
{
    Console.WriteLine($"State: {status.State}");
    Console.WriteLine($"Message: {status.Message}");
    Console.WriteLine($"Machine id: {license.MachineId}");
    Console.WriteLine($"Phones: {status.PhonesUsed}/{status.MaxPhones}");
    if (!status.IsActive) Console.WriteLine($"Buy a licence: {product.CheckoutUrl}");
}

async Task FileAsync(string folder, string? output)
{
    var settings = AppSettings.Load();
    if (output is not null)
    {
        settings.OutputRootFolder = Path.GetFullPath(output);
        settings.Save();
    }

    string[] extensions = [".jpg", ".jpeg", ".png", ".heic", ".heif", ".webp"];
    var photos = Directory.EnumerateFiles(folder)
        .Where(path => extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        .Select(path =>
        {
            var meta = ExifReader.ReadMetadata(path);
            return new JobPhoto
            {
                SourcePath = path,
                FileName = Path.GetFileName(path),
                SourceKind = PhotoSourceKind.LocalFolder,
                SizeBytes = new FileInfo(path).Length,
                DateTaken = meta.DateTaken ?? File.GetLastWriteTime(path),
                Latitude = meta.HasGps ? meta.Latitude : null,
                Longitude = meta.HasGps ? meta.Longitude : null,
                CameraModel = meta.CameraModel ?? "",
                Resolution = meta.Resolution ?? "",
            };
        })
        .ToList();

    await OcrEngine.RunBatchOcrAsync(photos, progress, ct);
    foreach (var problem in OcrEngine.LastProblems) Console.WriteLine("OCR: " + problem);
#if WINDOWS
    Func<string, byte[]?> loadRgb224 = WindowsImageLoader.LoadRgb224;
#else
    Func<string, byte[]?> loadRgb224 = _ => null;
#endif
    await PhotoCategorizer.RunBatchAsync(photos, loadRgb224, progress, ct);

    var clusters = GeoClusterEngine.ClusterPhotos(photos, settings.ClusterRadiusMeters, settings.WorkdayGapHours);
    foreach (var cluster in clusters)
    {
        cluster.StructureMode = settings.StructureMode;
        if (cluster.CenterLatitude is { } lat && cluster.CenterLongitude is { } lon)
            cluster.AutoPlaceName = PlaceLookup.NearestPlaceName(lat, lon) ?? "";
    }

    var catalog = new GhostCatalog();
    catalog.Load(Path.Combine(settings.OutputRootFolder, "ghost_catalog.json"));
    var summary = await PhotoFiler.FileClustersAsync(clusters, settings.OutputRootFolder, catalog,
        settings.CopyInsteadOfMove, settings.GeneratePrintableHtmlSheet, progress, ct, settings.CategoryFolders);

    foreach (var cluster in clusters) Console.WriteLine($"{cluster.TargetRelativePath}: {cluster.Photos.Count} photos");
    Console.WriteLine($"Filed {summary.ClustersFiled} events, {summary.PhotosCopied} photos, {summary.DuplicatesSkipped} duplicates skipped, {summary.OcrDocumentsIndexed} with text, into {settings.OutputRootFolder}");
}

void Search(string query)
{
    var catalog = new GhostCatalog();
    catalog.Load(Path.Combine(AppSettings.Load().OutputRootFolder, "ghost_catalog.json"));
    var hits = catalog.Search(query);
    foreach (var r in hits) Console.WriteLine($"{r.FiledPath} · {r.DocKindLabel} · {r.CategoryLabel} · {r.OcrSnippet}");
    if (hits.Count == 0) Console.WriteLine("No matches.");
}

/// <summary>Writes each progress report as a console line, as it comes.</summary>
sealed class ConsoleProgress : IProgress<(int, int, string)>
{
    public void Report((int, int, string) value) => Console.WriteLine(value.Item3);
}
