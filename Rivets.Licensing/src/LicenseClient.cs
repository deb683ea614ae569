/*
 * Keeps a machine-bound license for one product. Tokens come from an HTTP server, are checked
 * locally against an ECDSA public key, and are cached as a file in the product's storage folder.
 * Current reads that cache and hands it to Evaluate, which runs Verify and then the product,
 * machine, status and expiry checks. When no token file exists, it falls back to a companion JSON
 * record. The async server calls all go through PostAsync and save the reply with Store, which
 * evaluates the token first, so a token that fails the signature or product check is never
 * written.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Rivets.Licensing;

/// <summary>
/// Activates, verifies, and retrieves licenses for one Rivets app.
///
/// The app talks to the license server over HTTPS, then caches the signed token on disk.
/// Verification happens locally with a baked-in ECDSA public key.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    private readonly LicenseProduct product;
    /// <summary>
    /// One HttpClient is owned by each instance and disposed in Dispose. A supplied handler
    /// replaces the default network stack for every server call.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Every expiry, refresh and activation timestamp reads this source, so an injected clock
    /// shifts them all together.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Loaded from product.PublicKeyPem in the constructor. Verify uses it for every signature
    /// check.
    /// </summary>
    private readonly ECDsa verifier;

    /// <summary>
    /// Every token must match this value in Evaluate, and every server request sends it. It is
    /// fixed at construction.
    /// </summary>
    public string MachineId { get; }

    public LicenseClient(LicenseProduct product, HttpMessageHandler? handler = null,
                         string? machineIdOverride = null, Func<DateTimeOffset>? clock = null)
    {
        this.product = product;
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        // A request slower than 30 seconds surfaces as TaskCanceledException, which PostAsync
        // turns into an offline error.
        http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"RivetsLicensing/1.0 ({product.ProductId})");
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        verifier = ECDsa.Create();
        // ImportFromPem throws on malformed PEM, so a bad key fails construction rather than each
        // later Verify.
        verifier.ImportFromPem(product.PublicKeyPem);
        // An override is used exactly as given, without the hashing that MachineIdentity.Get
        // applies.
        MachineId = machineIdOverride ?? MachineIdentity.Get(product.StorageFolder);
    }

    /// <summary>
    /// The token file and the companion file sit side by side, both named after the product id.
    /// DeactivateAsync deletes both.
    /// </summary>
    private string TokenPath => Path.Combine(product.StorageFolder, product.ProductId + ".license");
    private string CompanionPath => Path.Combine(product.StorageFolder, product.ProductId + ".companion.json");

    /// <summary>What this machine is licensed to do right now, from the local cache.</summary>
    public LicenseStatus Current()
    {
        string? raw = null;
        try
        {
            // Read failures are swallowed, so an unreadable cache is treated as missing. Trim
            // drops surrounding whitespace such as a trailing newline.
            if (File.Exists(TokenPath)) raw = File.ReadAllText(TokenPath).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // A token file takes priority, even when it is invalid or expired. That state is reported
        // and the companion record is not consulted.
        if (raw is not null) return Evaluate(raw);

        // No Contractors license; a GalviNor contractor may be linked instead.
        try
        {
            if (File.Exists(CompanionPath))
            {
                // Bad JSON counts as no link, and a record whose email is blank is ignored.
                CompanionPayload? linked = System.Text.Json.JsonSerializer
                    .Deserialize<CompanionPayload>(File.ReadAllText(CompanionPath));
                if (linked is not null && !string.IsNullOrWhiteSpace(linked.Email))
                    return new LicenseStatus(LicenseState.CompanionActive, null,
                        $"GalviNor Companion · {linked.CompanyName} ({linked.Email})", linked);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                               or System.Text.Json.JsonException) { }

        return new LicenseStatus(LicenseState.Unlicensed, null, "Not activated.");
    }

    /// <summary>
    /// Link this machine to a GalviNor Pro contractor account. No key required.
    /// </summary>
    public LicenseStatus ActivateGalviNorCompanion(string email, string companyName, string role = "pro")
    {
        // Only a blank value or one without '@' is rejected; no further address check happens
        // here.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            throw new LicenseException("bad_email", "Enter the email address used for your GalviNor Pro account.");

        // A blank company name falls back to a default label. The timestamp is Unix seconds from
        // the injected clock.
        var companion = new CompanionPayload(
            email.Trim(),
            string.IsNullOrWhiteSpace(companyName) ? "GalviNor Pro Contractor" : companyName.Trim(),
            role,
            clock().ToUnixTimeSeconds());

        // Nothing is sent to the server; the link exists only as this local file, which Current
        // reads back.
        Directory.CreateDirectory(product.StorageFolder);
        File.WriteAllText(CompanionPath,
            System.Text.Json.JsonSerializer.Serialize(companion,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        return new LicenseStatus(LicenseState.CompanionActive, null,
            $"GalviNor Companion · {companion.CompanyName} ({companion.Email})", companion);
    }

    /// <summary>Decide what a token means on this machine right now.</summary>
    public LicenseStatus Evaluate(string token)
    {
        // Checks run in a fixed order and the first failure wins. For example, a genuine token for
        // another machine that has also expired reports WrongMachine, not Expired. Invalid results
        // carry no payload, while the later states keep it.
        LicensePayload? payload = Verify(token);
        if (payload is null)
            return new LicenseStatus(LicenseState.Invalid, null,
                "The license file is damaged or was not issued by Corvane Labs.");
        if (payload.Product != product.ProductId)
            return new LicenseStatus(LicenseState.Invalid, null,
                "This license is for a different product.");
        // FixedTimeEquals compares the ASCII bytes in fixed time; differing lengths simply compare
        // unequal.
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(payload.Machine),
                System.Text.Encoding.ASCII.GetBytes(MachineId)))
            return new LicenseStatus(LicenseState.WrongMachine, payload,
                "This license was activated on a different computer. Enter your key to activate this one.");
        // Any status string other than exactly "active" is reported as Revoked.
        if (payload.Status != "active")
            return new LicenseStatus(LicenseState.Revoked, payload,
                "This license is no longer active. Contact Corvane Labs support if you think this is a mistake.");
        // Expires is in Unix seconds and inclusive: at exactly Expires the token still evaluates
        // as Active.
        if (clock().ToUnixTimeSeconds() > payload.Expires)
            return new LicenseStatus(LicenseState.Expired, payload,
                "Connect to the internet once so the license can be confirmed.");
        return new LicenseStatus(LicenseState.Active, payload, "Licensed to " + payload.Email + ".");
    }

    /// <summary>Check a token's signature and, if valid, return its payload. Null when forged or damaged.</summary>
    public LicensePayload? Verify(string token)
    {
        try
        {
            int dot = token.IndexOf('.');
            // A token is two base64url parts joined by one dot. No dot, a leading dot, or a second
            // dot is rejected before decoding.
            if (dot <= 0 || dot != token.LastIndexOf('.')) return null;
            byte[] payload = Base64Url.Decode(token[..dot]);
            byte[] signature = Base64Url.Decode(token[(dot + 1)..]);
            // The signature covers the decoded payload bytes rather than the base64 text. It uses
            // SHA-256 and DER-encoded signatures.
            if (!verifier.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                                     DSASignatureFormat.Rfc3279DerSequence))
                return null;
            // The JSON is parsed only after the signature passes. A literal null body deserializes
            // to null, which callers treat as forged.
            return System.Text.Json.JsonSerializer.Deserialize<LicensePayload>(payload);
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException
                                        or CryptographicException or ArgumentException)
        {
            // Malformed base64, bad JSON, or a key or signature error all yield null instead of
            // throwing.
            return null;
        }
    }

    /// <summary>Should the app ask the server for a fresh token? (Stolen tokens must not work forever.)</summary>
    public bool NeedsRefresh(LicenseStatus status)
    {
        // Only Active or Expired results with a payload qualify, so Revoked and WrongMachine never
        // ask for a refresh. At a time equal to RefreshAfter, the answer is already true.
        var payload = status.License;
        return payload is not null
            && (status.State == LicenseState.Active || status.State == LicenseState.Expired)
            && clock().ToUnixTimeSeconds() >= payload.RefreshAfter;
    }

    public bool IsPhoneRegistered(LicenseStatus status, string rawPhoneId)
    {
        // A companion link accepts any phone without a hash check.
        if (status.State == LicenseState.CompanionActive) return true;
        // Otherwise status.IsActive must hold, and the phone's hash, not its raw id, must appear
        // in the token's Phones list.
        return status.IsActive && status.License is not null
            && status.License.Phones.Contains(PhoneHash(rawPhoneId));
    }

    // ---- Server calls -------------------------------------------------------

    public async Task<LicenseStatus> ActivateAsync(string key, string computerName, string appVersion,
                                                   CancellationToken ct)
    {
        // IsWellFormed checks the format and the checksum character, so a mistyped key fails here
        // without a network call.
        string normalized = LicenseKey.Normalize(key);
        if (!LicenseKey.IsWellFormed(normalized))
            throw new LicenseException("bad_key", "That doesn't look like a Rivets license key. It should look like RVTS-XXXXX-XXXXX-XXXXX-XXXXX.");

        // The anonymous object's property names become the JSON field names. Store then verifies
        // and caches the returned token.
        string token = await PostAsync("activate", new
        {
            product = product.ProductId,
            key = normalized,
            machine = MachineId,
            computer = computerName,
            version = appVersion,
        }, ct).ConfigureAwait(false);
        return Store(token);
    }

    public async Task<LicenseStatus> RefreshAsync(CancellationToken ct)
    {
        // The cached token is used even when expired. With no payload (unlicensed, companion or
        // invalid), the current status is returned without contacting the server.
        var current = Current();
        if (current.License is null) return current;
        string token = await PostAsync("refresh", new
        {
            product = product.ProductId,
            license_id = current.License.LicenseId,
            machine = MachineId,
        }, ct).ConfigureAwait(false);
        return Store(token);
    }

    public async Task<LicenseStatus> RegisterPhoneAsync(string rawPhoneId, string label, CancellationToken ct)
    {
        var current = Current();
        // Phone registration needs an active license and reuses the status message as the error
        // text.
        if (!current.IsActive) throw new LicenseException("not_active", current.Message);
        // A phone that is already listed short-circuits, so repeating the call makes no request.
        if (IsPhoneRegistered(current, rawPhoneId)) return current;
        string token = await PostAsync("phone", new
        {
            product = product.ProductId,
            license_id = current.License!.LicenseId,
            machine = MachineId,
            phone = PhoneHash(rawPhoneId),
            label,
        }, ct).ConfigureAwait(false);
        return Store(token);
    }

    public async Task DeactivateAsync(CancellationToken ct)
    {
        var current = Current();
        // The server is told first, so if PostAsync throws, the local files stay in place. With no
        // payload, the files are removed without any request.
        if (current.License is not null)
            await PostAsync("deactivate", new
            {
                product = product.ProductId,
                license_id = current.License.LicenseId,
                machine = MachineId,
            }, ct).ConfigureAwait(false);
        // Each delete ignores its own IO failure, so a locked token file does not stop the
        // companion file from being removed.
        try { File.Delete(TokenPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        try { File.Delete(CompanionPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private LicenseStatus Store(string token)
    {
        // Evaluate runs before anything touches disk. A token for the wrong machine still has a
        // payload and is stored, while forged or wrong-product tokens throw here.
        LicenseStatus status = Evaluate(token);
        if (status.License is null)
            throw new LicenseException("bad_token", "The license server sent a license this app could not verify.");
        Directory.CreateDirectory(product.StorageFolder);
        // Writing to a temporary file and then moving it over the target keeps the old token
        // intact if the write fails partway.
        string temp = TokenPath + ".tmp";
        File.WriteAllText(temp, token);
        File.Move(temp, TokenPath, overwrite: true);
        return status;
    }

    private async Task<string> PostAsync(string action, object body, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // Trimming the trailing slash means a server URL with or without one yields a single
            // slash before api.php.
            response = await http.PostAsJsonAsync(
                product.ServerUrl.TrimEnd('/') + "/api.php?action=" + action, body, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new LicenseException("offline",
                "Couldn't reach the Corvane Labs license server. Check your internet connection and try again. " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException without caller cancellation means the 30-second timeout
            // fired. The caller's own cancellation propagates unchanged.
            throw new LicenseException("offline", "The license server took too long to answer. Try again in a moment.");
        }

        using (response)
        {
            // The body is parsed whatever the HTTP status, so an error reply with ok=false still
            // yields its code and message. Unparseable JSON leaves reply null.
            ServerReply? reply = null;
            try { reply = await response.Content.ReadFromJsonAsync<ServerReply>(ct).ConfigureAwait(false); }
            catch (System.Text.Json.JsonException) { }

            if (reply is null)
                throw new LicenseException("server",
                    $"The license server returned an unexpected answer (HTTP {(int)response.StatusCode}).");
            // A refusal carries the server's error code and message when present, with generic
            // fallbacks.
            if (!reply.Ok || reply.Token is null)
                throw new LicenseException(reply.Error ?? "server",
                    reply.Message ?? "The license server refused the request.");
            return reply.Token;
        }
    }

    /// <summary>Hash a phone's device id the same way the server does, so the raw id never leaves the device.</summary>
    public static string PhoneHash(string rawPhoneId) => Hash("rivets-phone:" + rawPhoneId.Trim());

    /// <summary>
    /// The value is SHA-256 of the UTF-8 text, hex-encoded, cut to its first 32 characters (128
    /// bits) and lowercased. The prefixes added by PhoneHash and MachineIdentity give phone and
    /// machine hashes different inputs for the same raw id.
    /// </summary>
    internal static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)))[..32].ToLowerInvariant();

    public void Dispose()
    {
        http.Dispose();
        verifier.Dispose();
    }

    /// <summary>
    /// Every server reply has this shape. Fields map to lowercase JSON names, and missing ones
    /// default to false or null.
    /// </summary>
    private sealed record ServerReply(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("message")] string? Message);
}
