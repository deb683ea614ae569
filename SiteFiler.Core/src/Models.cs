using System.Text.Json.Serialization;

namespace SiteFiler.Core;

public enum PhotoSourceKind
{
    LocalFolder,
    /// <summary>Windows Portable Devices — phone over USB.</summary>
    UsbPhoneMtp,
    /// <summary>adb pull from a connected Android device.</summary>
    AndroidAdb,
    /// <summary>Removable volume (DCIM trees, etc.)</summary>
    RemovableDrive,
    /// <summary>Files dropped in by the user.</summary>
    DroppedFiles,
}

/// <summary>
/// Misc is the first member, so a default value of this enum is Misc.
/// </summary>
public enum PhotoCategory
{
    Misc,
    People,
    Pets,
    Scenery,
    Food,
    Art,
    Documents,
    Screenshots,
}

/// <summary>What the scanner thinks it found.</summary>
public enum ContractorDocKind
{
    SitePhoto,
    RebarPrePour,
    PermitCard,
    DeliveryTicket,
    WhiteboardNotes,
    BlueprintOrSpec,
}

/// <summary>How file moves nest physical folders. Default is <see cref="EventsByPlaceAndDate"/>.</summary>
public enum FilingStructureMode
{
    EventsByPlaceAndDate,
    JobsByPlaceAndDate,
    ChronologicalEvents,
}

public enum CategoryFolderMode
{
    None,
    InsideEvent,
    CategoryFirst,
}
