/*
 * Holds one photo's catalog entry as an immutable record: its identity and filed location,
 * customer and job fields, capture time with optional coordinates, camera details, classification,
 * OCR text, tags and an embedding vector. The JsonIgnore properties are display labels derived
 * from the stored fields, so they stay out of the serialized JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SiteFiler.Core;

/// <summary>An indexed, filed or already-filed photo in the shop's catalog.</summary>
public sealed record CatalogRecord
{
    public required string Id { get; init; }
    public required string FileName { get; init; }
    public required string FiledPath { get; init; }

    public required string CustomerName { get; init; }
    public required string JobName { get; init; }
    public required string CustomerAddress { get; init; }
    public required string DateFolder { get; init; }

    public required DateTimeOffset DateTaken { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }

    public string CameraModel { get; init; } = "";
    public string Resolution { get; init; } = "";
    public long SizeBytes { get; init; }
    public string SampleHash { get; init; } = "";

    public ContractorDocKind DocKind { get; init; }

    public PhotoCategory Category { get; init; }

    public string OcrText { get; init; } = "";
    public List<string> Tags { get; init; } = [];

    public float[] Embedding { get; init; } = [];

    /// <summary>
    /// Each listed kind maps to a broader display label, and any value not matched here shows as
    /// "Event / Scene Photo".
    /// </summary>
    [JsonIgnore] public string DocKindLabel => DocKind switch
    {
        ContractorDocKind.PermitCard => "Sign / Permit / Banner",
        ContractorDocKind.DeliveryTicket => "Receipt / Ticket",
        ContractorDocKind.WhiteboardNotes => "Notes / Whiteboard",
        ContractorDocKind.RebarPrePour => "Project / Site Detail",
        ContractorDocKind.BlueprintOrSpec => "Document / Map",
        _ => "Event / Scene Photo",
    };
    [JsonIgnore] public string CategoryLabel => Category.ToString();
    /// <summary>
    /// Both coordinates must be present. If either one is null, the label is "No GPS"; otherwise
    /// each value is shown to five decimals, so 40.123456 becomes 40.12346.
    /// </summary>
    [JsonIgnore] public string GpsLabel => Latitude is null || Longitude is null ? "No GPS" : $"{Latitude:F5}, {Longitude:F5}";
    [JsonIgnore] public string OcrSnippet
    {
        get
        {
            if (string.IsNullOrWhiteSpace(OcrText)) return "(Visual photo — no text)";
            string s = OcrText.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Line breaks are first turned into spaces. Text of 105 characters then becomes its
            // first 97 characters plus an ellipsis, 98 in all.
            return s.Length > 100 ? s[..97] + "…" : s;
        }
    }
}
