/*
 * Holds the bindable models for staged photos, saved jobs and one-date photo clusters. Each class
 * raises PropertyChanged for its own setters and for the computed labels that read them, so bound
 * views refresh. A PhotoCluster picks its target folder from these sources, in order: a custom
 * folder, a matched job's CustomerFolderSlug, an auto place name, then a generated event name.
 * Assigning MatchedJob copies the job's slug into CustomCustomerFolder, so later renames of that
 * job do not move the cluster's folder. GalviNorJob.SanitizeFolderName is shared by both classes
 * to turn free text into a usable folder name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace SiteFiler.Core;

public sealed class JobPhoto : INotifyPropertyChanged
{
    /// <summary>
    /// Takes the first 12 of the 32 hex digits of a new GUID, so the id is short but not guaranteed
    /// unique.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..12];
    public required string SourcePath { get; init; }
    public string? LocalStagingPath { get; set; }
    public required string FileName { get; init; }
    public PhotoSourceKind SourceKind { get; init; }
    public long SizeBytes { get; init; }
    public string SampleHash { get; set; } = "";
    public DateTimeOffset DateTaken { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    /// <summary>
    /// Only GpsLabel reads this flag here; it appends a marker when the coordinates were inferred.
    /// </summary>
    public bool GpsInferredFromSession { get; set; }
    public string CameraModel { get; set; } = "";
    public string Resolution { get; set; } = "";

    public bool IsSelected
    {
        get => isSelected;
        set { if (isSelected != value) { isSelected = value; OnPropertyChanged(); } }
    }

    public string OcrText
    {
        get => ocrText;
        // OcrSnippet and HasOcr both read the backing field, so they are notified here too.
        set { if (ocrText != value) { ocrText = value; OnPropertyChanged(); OnPropertyChanged(nameof(OcrSnippet)); OnPropertyChanged(nameof(HasOcr)); } }
    }

    public ContractorDocKind DocKind
    {
        get => docKind;
        // TagsLabel is notified as well because it falls back to DocKindLabel when there are no
        // tags.
        set { if (docKind != value) { docKind = value; OnPropertyChanged(); OnPropertyChanged(nameof(DocKindLabel)); OnPropertyChanged(nameof(TagsLabel)); OnPropertyChanged(nameof(BadgeBackground)); OnPropertyChanged(nameof(BadgeForeground)); } }
    }

    public PhotoCategory Category
    {
        get => category;
        set { if (category != value) { category = value; OnPropertyChanged(); OnPropertyChanged(nameof(CategoryLabel)); } }
    }

    public string CategoryLabel => category.ToString();

    public List<string> Tags
    {
        get => tags;
        // There is no equality check, so every assignment notifies. Adding to the list in place
        // raises nothing, so assign a new list to refresh TagsLabel.
        set { tags = value; OnPropertyChanged(); OnPropertyChanged(nameof(TagsLabel)); }
    }

    public string? FiledPath
    {
        get => filedPath;
        // A null value means the photo is still staged; any non-null path flips StatusLabel.
        set { if (filedPath != value) { filedPath = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusLabel)); } }
    }

    public bool HasGps => Latitude.HasValue && Longitude.HasValue;
    public bool HasOcr => !string.IsNullOrWhiteSpace(ocrText);
    /// <summary>
    /// Both date labels convert to the machine's local zone. For example, 03:00 UTC on a UTC−5
    /// machine files into the previous day's folder.
    /// </summary>
    public string DateLabel => DateTaken.ToLocalTime().ToString("yyyy-MM-dd h:mm tt");
    public string DayFolderName => DateTaken.ToLocalTime().ToString("yyyy-MM-dd");
    public string SizeLabel => FormatSize(SizeBytes);
    public string GpsLabel => HasGps ? $"{Latitude:F5}, {Longitude:F5}" + (GpsInferredFromSession ? " (same event)" : "") : "No GPS";

    /// <summary>
    /// Values not listed, including the enum default, fall through to the scene label.
    /// </summary>
    public string DocKindLabel => DocKind switch
    {
        ContractorDocKind.PermitCard => "Sign / Permit / Banner",
        ContractorDocKind.DeliveryTicket => "Receipt / Ticket",
        ContractorDocKind.WhiteboardNotes => "Notes / Whiteboard",
        ContractorDocKind.RebarPrePour => "Project / Site Detail",
        ContractorDocKind.BlueprintOrSpec => "Document / Map",
        _ => "Event / Scene Photo"
    };

    /// <summary>
    /// The background and foreground switches pair up case by case and share the same fallback
    /// case.
    /// </summary>
    public string BadgeBackground => DocKind switch
    {
        ContractorDocKind.PermitCard => "#FEF3C7", ContractorDocKind.DeliveryTicket => "#DBEAFE",
        ContractorDocKind.WhiteboardNotes => "#F3E8FF", ContractorDocKind.RebarPrePour => "#DCFCE7",
        ContractorDocKind.BlueprintOrSpec => "#E0E7FF", _ => "#E8F2EE"
    };

    public string BadgeForeground => DocKind switch
    {
        ContractorDocKind.PermitCard => "#92400E", ContractorDocKind.DeliveryTicket => "#1E40AF",
        ContractorDocKind.WhiteboardNotes => "#6B21A8", ContractorDocKind.RebarPrePour => "#166534",
        ContractorDocKind.BlueprintOrSpec => "#3730A3", _ => "#172B36"
    };

    public string OcrSnippet
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ocrText)) return "No text detected";
            var snippet = ocrText.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Line breaks become spaces before the length check. Text longer than 92 characters is
            // cut to 89 plus an ellipsis: 100 characters become 90. Text of 90 to 92 characters is
            // kept whole.
            return snippet.Length > 92 ? snippet[..89] + "…" : snippet;
        }
    }

    public string TagsLabel => tags.Count > 0 ? string.Join(" · ", tags) : DocKindLabel;
    public string StatusLabel => filedPath is null ? "Staged" : "Saved ✓";
    /// <summary>
    /// Prefers the filed location, then the staging copy, then the original source.
    /// </summary>
    public string DisplayPath => filedPath ?? LocalStagingPath ?? SourcePath;

    /// <summary>
    /// Uses binary thresholds. GB and MB show one decimal and KB is rounded to a whole number, e.g.
    /// 1,572,864 bytes gives "1.5 MB" and 1,500 bytes gives "1 KB".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        if (bytes >= 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
        if (bytes >= 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.0} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:0} KB";
        return $"{bytes} B";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills name with the calling property when no name is passed.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool isSelected = true;
    private string ocrText = "";
    private List<string> tags = new();
    private ContractorDocKind docKind;
    private string? filedPath;
    private PhotoCategory category;
}

/// <summary>
/// Name and address setters also notify DisplayTitle, CustomerFolderSlug and LocationSummary. The
/// plain auto-properties raise no change events.
/// </summary>
public sealed class GalviNorJob : INotifyPropertyChanged
{
    public int Id { get; set; }

    /// <summary>
    /// These setters skip the equality check, so every assignment notifies even when the value is
    /// unchanged.
    /// </summary>
    public string CustomerName { get => customerName; set { customerName = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayTitle)); OnPropertyChanged(nameof(CustomerFolderSlug)); } }
    public string JobName { get => jobName; set { jobName = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayTitle)); OnPropertyChanged(nameof(CustomerFolderSlug)); } }
    public string CustomerAddress { get => customerAddress; set { customerAddress = value; OnPropertyChanged(); OnPropertyChanged(nameof(LocationSummary)); } }
    public string CustomerEmail { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string JobDetails { get; set; } = "";
    public decimal TotalAmount { get; set; }
    public string Status { get; set; } = "active";
    public string PaymentStatus { get; set; } = "saved";

    public double? Latitude
    {
        get => latitude;
        set { latitude = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasCoordinates)); OnPropertyChanged(nameof(CoordinatesLabel)); OnPropertyChanged(nameof(LocationSummary)); }
    }

    public double? Longitude
    {
        get => longitude;
        set { longitude = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasCoordinates)); OnPropertyChanged(nameof(CoordinatesLabel)); OnPropertyChanged(nameof(LocationSummary)); }
    }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool HasCoordinates => Latitude.HasValue && Longitude.HasValue;
    /// <summary>
    /// Needs both coordinates; with only one set, the text-match label is shown.
    /// </summary>
    public string CoordinatesLabel => HasCoordinates ? $"{Latitude:F5}, {Longitude:F5}" : "Text / Address match";
    /// <summary>
    /// Gives the customer alone when JobName is blank, otherwise "Customer — Job".
    /// </summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(JobName) ? CustomerName : $"{CustomerName} — {JobName}";
    public string LocationSummary => HasCoordinates ? $"{CustomerAddress} ({CoordinatesLabel})" : CustomerAddress;
    /// <summary>
    /// Kept out of the serialized JSON because it is recomputed from CustomerName, or from JobName
    /// when the customer is blank.
    /// </summary>
    [JsonIgnore]
    public string CustomerFolderSlug => SanitizeFolderName(string.IsNullOrWhiteSpace(CustomerName) ? JobName : CustomerName);

    /// <summary>
    /// Trims the text and replaces each character invalid in file names on the current OS with '_'.
    /// It then strips leading and trailing dots and spaces. For example, "Smith/Jones ." becomes
    /// "Smith_Jones", and "..." falls back to "Event_Group".
    /// </summary>
    public static string SanitizeFolderName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "Event_Group";
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(raw.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
        return string.IsNullOrWhiteSpace(sanitized) ? "Event_Group" : sanitized;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    private string customerName = "";
    private string jobName = "";
    private string customerAddress = "";
    private double? latitude;
    private double? longitude;
}

public sealed class PhotoCluster : INotifyPropertyChanged
{
    /// <summary>
    /// The first four characters also appear in generated event folder names.
    /// </summary>
    public string ClusterId { get; init; } = Guid.NewGuid().ToString("N")[..10];
    public required DateOnly Date { get; init; }
    public GalviNorJob? MatchedJob
    {
        get => matchedJob;
        set
        {
            // Compares references, so assigning the same instance again does nothing. Setting null
            // leaves the copied folder, confidence and reason as they were, so
            // TargetCustomerFolder keeps the old slug.
            if (!ReferenceEquals(matchedJob, value))
            {
                matchedJob = value;
                if (value is not null)
                {
                    customCustomerFolder = value.CustomerFolderSlug;
                    // Fills in 100 and a reason only when no score exists yet; a score set
                    // earlier, such as 82, is kept.
                    if (matchConfidence == 0)
                    {
                        // Writes the fields directly; the notifications below cover
                        // MatchConfidence and MatchReason.
                        matchConfidence = 100;
                        matchReason = $"Assigned to {value.DisplayTitle}";
                    }
                }
                OnPropertyChanged();
                OnPropertyChanged(nameof(CustomCustomerFolder));
                OnPropertyChanged(nameof(TargetCustomerFolder));
                OnPropertyChanged(nameof(TargetRelativePath));
                OnPropertyChanged(nameof(HeaderTitle));
                OnPropertyChanged(nameof(MatchReason));
                OnPropertyChanged(nameof(MatchConfidence));
                OnPropertyChanged(nameof(MatchBadgeText));
                OnPropertyChanged(nameof(MatchBadgeBackground));
                OnPropertyChanged(nameof(MatchBadgeForeground));
            }
        }
    }

    public string CustomCustomerFolder
    {
        get => customCustomerFolder;
        // Stored raw and sanitized only when read through TargetCustomerFolder; HeaderTitle shows
        // it with underscores as spaces.
        set { if (customCustomerFolder != value) { customCustomerFolder = value; OnPropertyChanged(); OnPropertyChanged(nameof(TargetCustomerFolder)); OnPropertyChanged(nameof(TargetRelativePath)); OnPropertyChanged(nameof(HeaderTitle)); } }
    }

    public int MatchConfidence
    {
        get => matchConfidence;
        set { if (matchConfidence != value) { matchConfidence = value; OnPropertyChanged(); OnPropertyChanged(nameof(MatchBadgeText)); OnPropertyChanged(nameof(MatchBadgeBackground)); OnPropertyChanged(nameof(MatchBadgeForeground)); } }
    }

    public string MatchReason
    {
        get => matchReason;
        set { if (matchReason != value) { matchReason = value; OnPropertyChanged(); } }
    }

    public bool IsFiled
    {
        get => isFiled;
        set { if (isFiled != value) { isFiled = value; OnPropertyChanged(); OnPropertyChanged(nameof(MatchBadgeText)); OnPropertyChanged(nameof(MatchBadgeBackground)); OnPropertyChanged(nameof(MatchBadgeForeground)); } }
    }

    /// <summary>
    /// These values and RadiusMeters raise no notifications, so set them before GpsSummary is
    /// bound.
    /// </summary>
    public double? CenterLatitude { get; set; }
    public double? CenterLongitude { get; set; }
    public double RadiusMeters { get; set; }

    public FilingStructureMode StructureMode
    {
        get => structureMode;
        set { if (structureMode != value) { structureMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(TargetRelativePath)); } }
    }

    public bool IsSelected
    {
        get => isSelected;
        set { if (isSelected != value) { isSelected = value; OnPropertyChanged(); } }
    }

    public List<JobPhoto> Photos { get; init; } = new();
    public string DateFolder => Date.ToString("yyyy-MM-dd");
    /// <summary>
    /// Blank custom text falls to the job slug, then to a sanitized AutoPlaceName, then to "Event_"
    /// plus the yyyyMMdd date and four id characters.
    /// </summary>
    public string TargetCustomerFolder => !string.IsNullOrWhiteSpace(customCustomerFolder) ? GalviNorJob.SanitizeFolderName(customCustomerFolder) : matchedJob?.CustomerFolderSlug ?? (string.IsNullOrWhiteSpace(AutoPlaceName) ? $"Event_{Date:yyyyMMdd}_{ClusterId[..4]}" : GalviNorJob.SanitizeFolderName(AutoPlaceName));

    /// <summary>
    /// With folder "Smith": the by-place mode gives Jobs/Smith/&lt;date&gt;, the chronological mode
    /// gives Events/&lt;year&gt;/&lt;date&gt;_Smith, and any other mode gives
    /// Events/Smith/&lt;date&gt;.
    /// </summary>
    public string TargetRelativePath => StructureMode switch
    {
        FilingStructureMode.JobsByPlaceAndDate => Path.Combine("Jobs", TargetCustomerFolder, DateFolder),
        FilingStructureMode.ChronologicalEvents => Path.Combine("Events", Date.Year.ToString(), $"{DateFolder}_{TargetCustomerFolder}"),
        _ => Path.Combine("Events", TargetCustomerFolder, DateFolder)
    };

    /// <summary>
    /// Checks the matched job first, then custom text, then AutoPlaceName. Note that AutoPlaceName
    /// comes after custom text here, unlike in TargetCustomerFolder where the job slug sits between
    /// them.
    /// </summary>
    public string HeaderTitle => matchedJob is { } m ? $"{m.DisplayTitle} ({DateFolder})" : !string.IsNullOrWhiteSpace(customCustomerFolder) ? $"{customCustomerFolder.Replace('_', ' ')} ({DateFolder})" : string.IsNullOrWhiteSpace(AutoPlaceName) ? $"Event Cluster · {DateFolder}" : $"{AutoPlaceName} ({DateFolder})";
    /// <summary>
    /// Converts the radius from metres to feet and rounds it, e.g. 50 m shows as ±164 ft.
    /// </summary>
    public string GpsSummary => CenterLatitude.HasValue && CenterLongitude.HasValue ? $"GPS {CenterLatitude:F5}, {CenterLongitude:F5} (±{Math.Round(RadiusMeters * 3.28084):0} ft)" : "Grouped by event time window & OCR";
    /// <summary>
    /// Omits the OCR part when no photo has OCR text.
    /// </summary>
    public string PhotoCountSummary => Photos.Count(p => p.HasOcr) is var ocr && ocr > 0 ? $"{Photos.Count} photos · {ocr} OCR" : $"{Photos.Count} photos";
    /// <summary>
    /// The filed state outranks a match, and a match outranks the place-name check.
    /// </summary>
    public string MatchBadgeText => isFiled ? "Filed to PC ✓" : matchedJob is not null ? $"Matched Place · {MatchConfidence}%" : string.IsNullOrWhiteSpace(AutoPlaceName) ? "Event Group" : "Auto-Named Event";
    /// <summary>
    /// Only an unfiled match at 75% or higher gets the first colour, so a 60% match looks the same
    /// as an unmatched cluster.
    /// </summary>
    public string MatchBadgeBackground => !isFiled && matchedJob is not null && MatchConfidence >= 75 ? "#E8F2EE" : !isFiled ? "#FEF3C7" : "#DCFCE7";
    public string MatchBadgeForeground => !isFiled && matchedJob is not null && MatchConfidence >= 75 ? "#087E78" : !isFiled ? "#92400E" : "#166534";
    /// <summary>
    /// Raises no notification, so labels bound before this changes will not refresh.
    /// </summary>
    public string AutoPlaceName { get; set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    private GalviNorJob? matchedJob;
    private string customCustomerFolder = "";
    private int matchConfidence;
    /// <summary>
    /// Stays as the reason until a job assignment or the setter replaces it.
    /// </summary>
    private string matchReason = "Auto-grouped by GPS & event time window";
    private bool isFiled;
    private FilingStructureMode structureMode;
    private bool isSelected = true;
}
