/*
 * Derives product-specific web addresses from a per-product configuration record.
 */
using System;

namespace Rivets.Licensing;

/// <summary>Per-product licensing configuration.</summary>
public sealed record LicenseProduct(
    string ProductId,
    string DisplayName,
    string ServerUrl,
    string PublicKeyPem,
    string StorageFolder)
{
    /// <summary>
    /// Trailing slashes on ServerUrl are trimmed so exactly one slash joins the path, and ProductId
    /// is percent-escaped, so a space becomes %20.
    /// </summary>
    public string CheckoutUrl =>
        $"{ServerUrl.TrimEnd('/')}/checkout.php?product={Uri.EscapeDataString(ProductId)}";
    public string AccountUrl => $"{ServerUrl.TrimEnd('/')}/account.php";
    /// <summary>Customer dashboard.</summary>
    public string GalviNorUrl => "https://portal.example/dashboard.php";
}
