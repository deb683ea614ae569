using System;
using System.IO;
using System.Text.Json;

namespace SiteFiler.Core;

/// <summary>User preferences, persisted across launches.</summary>
public sealed class AppSettings
{
    public string OutputRootFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), "GroupedPhonePhotos");

    public double ClusterRadiusMeters { get; set; } = 200;
    public double WorkdayGapHours { get; set; } = 6;
    public bool CopyInsteadOfMove { get; set; } = true;
    public bool GeneratePrintableHtmlSheet { get; set; } = true;
    public FilingStructureMode StructureMode { get; set; } = FilingStructureMode.EventsByPlaceAndDate;
    public CategoryFolderMode CategoryFolders { get; set; } = CategoryFolderMode.None;

    /// <summary>Keep the main window above other apps.</summary>
    public bool StayOnTop { get; set; }

    /// <summary>Serial of the last Android device filed from.</summary>
    public string? LastPhoneSerial { get; set; }

    /// <summary>Last auto-detected intake folder on the phone.</summary>
    public string? LastIntakeFolder { get; set; }

    /// <summary>Optional path to adb.exe.</summary>
    public string? CustomAdbPath { get; set; }

    public DateTimeOffset? LastAndroidPullUtc { get; set; }

    public static string Folder { get; } = ResolveFolder();

    /// <summary>
    /// Runs once through the static Folder initialiser, before any settings or catalog path is
    /// built from Folder.
    /// </summary>
    private static string ResolveFolder()
    {
        // Older installs wrote to a SiteFiler folder; if that exists and the new folder doesn't,
        // move it once so settings and catalog survive the rename.
        string parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Brightfield");
        string current = Path.Combine(parent, "PhotoOffload");
        string legacy = Path.Combine(parent, "SiteFiler");
        try
        {
            // The move happens only when the new folder is absent, so an existing new folder is
            // never overwritten by legacy data.
            if (!Directory.Exists(current) && Directory.Exists(legacy))
                Directory.Move(legacy, current);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the move loses a race or is blocked, carry on rather than failing startup.
        }
        // Returned even if the move failed, so the legacy folder is then ignored and defaults
        // apply.
        return current;
    }

    private static string SettingsPath => Path.Combine(Folder, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or a literal null, all yield defaults;
            // nothing here throws to the caller.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Save is best effort: IO and permission failures are swallowed, so unsaved
            // preferences are lost silently.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
