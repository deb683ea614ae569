/*
 * Immutable claim set mapped to JSON through System.Text.Json attributes, so each property reads
 * and writes under a short key such as lic or v. Missing strings stay empty and lists start empty
 * rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Rivets.Licensing;

/// <summary>Signed claims embedded in a license key.</summary>
public sealed record LicensePayload
{
    [JsonPropertyName("v")] public int Version { get; init; }
    [JsonPropertyName("lic")] public string LicenseId { get; init; } = "";
    [JsonPropertyName("product")] public string Product { get; init; } = "";
    [JsonPropertyName("email")] public string Email { get; init; } = "";

    /// <summary>Which key hash this machine is paired with.</summary>
    [JsonPropertyName("keyHint")] public string KeyHint { get; init; } = "";
    /// <summary>
    /// When the key is absent from the JSON, Edition keeps the initializer value lifetime.
    /// </summary>
    [JsonPropertyName("edition")] public string Edition { get; init; } = "lifetime";
    [JsonPropertyName("machine")] public string Machine { get; init; } = "";
    [JsonPropertyName("machinesUsed")] public int MachinesUsed { get; init; }
    [JsonPropertyName("maxMachines")] public int MaxMachines { get; init; }

    /// <summary>Registered phone fingerprints.</summary>
    [JsonPropertyName("phones")] public List<string> Phones { get; init; } = new();
    /// <summary>
    /// Held apart from Phones; the record does not enforce matching lengths or order between the
    /// two lists.
    /// </summary>
    [JsonPropertyName("phoneLabels")] public List<string> PhoneLabels { get; init; } = new();
    /// <summary>
    /// LicenseStatus reports Phones.Count against this cap, and falls back to 5 only when no
    /// license is present.
    /// </summary>
    [JsonPropertyName("maxPhones")] public int MaxPhones { get; init; }
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("issued")] public long Issued { get; init; }
    [JsonPropertyName("refreshAfter")] public long RefreshAfter { get; init; }
    [JsonPropertyName("expires")] public long Expires { get; init; }
}
