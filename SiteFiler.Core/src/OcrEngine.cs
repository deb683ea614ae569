/*
 * Gives each job photo its OCR text and a contractor document kind with tags. RunBatchOcrAsync
 * first folds in any ".ocr.txt" sidecar text, then sends the photos still without text to
 * RunWindowsNativeOcrBatchAsync. That method starts one Windows PowerShell process, which drives
 * the Windows OCR engine and streams back progress, problem and result lines. Every photo is then
 * passed to ClassifyContractorText, which matches keywords and regexes against the upper-cased
 * file name plus text. Helper problems are kept in the static LastProblems, which each run
 * replaces, so it reflects only the most recent run.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SiteFiler.Core;

public static partial class OcrEngine
{
    /// <summary>
    /// OCR every photo in the batch. An existing .ocr.txt sidecar is read first, then Windows OCR
    /// runs on the photos that still have no text, then each photo is classified.
    /// Problems from Windows OCR (for example no OCR language installed) are kept in LastProblems.
    /// </summary>
    public static async Task RunBatchOcrAsync(
        IReadOnlyList<JobPhoto> photos,
        IProgress<(int done, int total, string label)>? progress,
        CancellationToken ct)
    {
        // An empty batch returns before anything is read or classified, and LastProblems is left
        // as the previous run set it.
        if (photos.Count == 0)
        {
            return;
        }
        // Cleared here so a run that never reaches Windows OCR (non-Windows, or every photo has
        // sidecar text) reports no stale problems.
        LastProblems = Array.Empty<string>();

        var needsWinRtOcr = new List<JobPhoto>();
        for (var i = 0; i < photos.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var photo = photos[i];
            // The sidecar sits beside the staged copy when there is one, else beside the source:
            // "C:\in\IMG_7.jpg" gives "C:\in\IMG_7.jpg.ocr.txt".
            var txtPath = (photo.LocalStagingPath ?? photo.SourcePath) + ".ocr.txt";
            if (File.Exists(txtPath))
            {
                try
                {
                    var sidecarText = (await File.ReadAllTextAsync(txtPath, ct).ConfigureAwait(false)).Trim();
                    if (!string.IsNullOrWhiteSpace(sidecarText))
                    {
                        // Sidecar text is appended after any text the photo already carries, on a
                        // new line, rather than replacing it.
                        photo.OcrText = string.IsNullOrWhiteSpace(photo.OcrText)
                            ? sidecarText
                            : photo.OcrText + "\n" + sidecarText;
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }

            // Only photos still without text after the sidecar step, and whose file exists, are
            // queued; a photo with non-blank sidecar text never goes to Windows OCR.
            if (string.IsNullOrWhiteSpace(photo.OcrText))
            {
                var filePath = photo.LocalStagingPath ?? photo.SourcePath;
                if (File.Exists(filePath))
                {
                    needsWinRtOcr.Add(photo);
                }
            }
        }

        // Off Windows the queued photos keep empty text and are classified by file name alone
        // below.
        if (OperatingSystem.IsWindows() && needsWinRtOcr.Count > 0)
        {
            progress?.Report((0, needsWinRtOcr.Count, $"Running Windows OCR on {needsWinRtOcr.Count} photos (signs, banners, receipts, tickets, notes)…"));
            // Paths are built exactly as the key below is built, because results come back keyed
            // by the same strings.
            var batch = await RunWindowsNativeOcrBatchAsync(needsWinRtOcr.Select(p => p.LocalStagingPath ?? p.SourcePath).ToArray(), ct, progress).ConfigureAwait(false);
            foreach (var photo in needsWinRtOcr)
            {
                var key = photo.LocalStagingPath ?? photo.SourcePath;
                // The lookup is case-insensitive because the returned dictionary uses
                // OrdinalIgnoreCase; a photo the helper skipped or failed on has no entry and
                // stays textless.
                if (batch.TryGetValue(key, out var winText) && !string.IsNullOrWhiteSpace(winText))
                {
                    photo.OcrText = winText.Trim();
                }
            }
        }

        // Classification runs for every photo, including ones with no text, and restarts the
        // progress count at 1 of photos.Count after the OCR phase.
        for (var i = 0; i < photos.Count; i++)
        {
            var photo = photos[i];
            var (kind, tags) = ClassifyContractorText(photo.OcrText, photo.FileName);
            photo.DocKind = kind;
            photo.Tags = tags;
            progress?.Report((i + 1, photos.Count, "Indexed " + photo.FileName + " → " + photo.DocKindLabel));
        }
    }

    public static (ContractorDocKind Kind, List<string> Tags) ClassifyContractorText(string? ocrText, string fileName)
    {
        // File name and text are joined and upper-cased once, so every keyword test below is
        // case-insensitive and a name like "permit_front.jpg" counts as much as recognized text;
        // null inputs become empty.
        var combined = ((fileName ?? "") + " " + (ocrText ?? "")).ToUpperInvariant();
        var tags = new List<string>();
        var kind = ContractorDocKind.SitePhoto;

        var hasSignLanguage = combined.Contains("PERMIT") || combined.Contains("BUILDING DEPT") ||
                              combined.Contains("INSPECTION CARD") || combined.Contains("PARCEL") ||
                              combined.Contains("WELCOME TO") || combined.Contains("BIRTHDAY") ||
                              combined.Contains("WEDDING") || combined.Contains("FESTIVAL") ||
                              combined.Contains("TRAILHEAD") || combined.Contains("STATE PARK") ||
                              combined.Contains("PAVILION") || combined.Contains("STADIUM") ||
                              combined.Contains("GRADUATION") || combined.Contains("ANNIVERSARY") ||
                              combined.Contains("CONFERENCE");

        var hasTicketLanguage = combined.Contains("DELIVERY TICKET") || combined.Contains("READY MIX") ||
                                combined.Contains("READY-MIX") || combined.Contains("CUBIC YARD") ||
                                combined.Contains("SLUMP") || combined.Contains("TICKET #") ||
                                combined.Contains("RECEIPT") || combined.Contains("INVOICE") ||
                                combined.Contains("SUBTOTAL") || combined.Contains("TOTAL $") ||
                                combined.Contains("ADMIT ONE") || combined.Contains("BOARDING PASS") ||
                                combined.Contains("PSI MIX");

        var hasNoteLanguage = combined.Contains("WHITEBOARD") || combined.Contains("PUNCH LIST") ||
                              combined.Contains("ELEVATION") || combined.Contains("FIELD NOTES") ||
                              combined.Contains("CREW NOTES") || combined.Contains("AGENDA") ||
                              combined.Contains("SCHEDULE") || combined.Contains("CHECKLIST");

        var hasRebarLanguage = combined.Contains("REBAR") || combined.Contains("PRE-POUR") ||
                               combined.Contains("PREPOUR") || combined.Contains("FOOTING") ||
                               combined.Contains("DOWEL") || combined.Contains("VAPOR BARRIER") ||
                               combined.Contains("#4 BAR") || combined.Contains("#5 BAR") ||
                               combined.Contains("FORMWORK") || combined.Contains("SLAB PREP");

        var hasLandmarkMap = combined.Contains("BLUEPRINT") || combined.Contains("DRAWING") ||
                             combined.Contains("FLOOR PLAN") || combined.Contains("TRAIL MAP") ||
                             combined.Contains("BROCHURE") || combined.Contains("MENU");

        // The branches are tried in order and the first true group wins: text with both "PERMIT"
        // and "RECEIPT" becomes PermitCard, and anything matching no group stays a SitePhoto.
        if (hasSignLanguage)
        {
            kind = ContractorDocKind.PermitCard;
            // Inside the sign group the tag is chosen by priority: "PERMIT" first, then event
            // words (any "WELCOME", not only "WELCOME TO"), else the general sign tag.
            if (combined.Contains("PERMIT"))
                tags.Add("Permit Card");
            else if (combined.Contains("BIRTHDAY") || combined.Contains("WEDDING") || combined.Contains("WELCOME"))
                tags.Add("Event Banner");
            else
                tags.Add("Sign / Landmark");
        }
        else if (hasTicketLanguage)
        {
            kind = ContractorDocKind.DeliveryTicket;
            // Any "TICKET" in the text gives the ticket tag; "READY MIX" text without it gets
            // "Receipt / Invoice".
            tags.Add(combined.Contains("TICKET") ? "Delivery / Event Ticket" : "Receipt / Invoice");
        }
        else if (hasNoteLanguage)
        {
            kind = ContractorDocKind.WhiteboardNotes;
            tags.Add("Notes / Whiteboard");
        }
        else if (hasRebarLanguage)
        {
            kind = ContractorDocKind.RebarPrePour;
            tags.Add("Project / Rebar Detail");
        }
        else if (hasLandmarkMap)
        {
            kind = ContractorDocKind.BlueprintOrSpec;
            tags.Add("Document / Map");
        }
        else
        {
            kind = ContractorDocKind.SitePhoto;
            tags.Add("Event / Scene Photo");
        }

        // The tags from here on are added regardless of which kind was chosen, so one photo can
        // carry several.
        if (combined.Contains("BIRTHDAY") && !tags.Contains("Birthday"))
        {
            tags.Add("Birthday");
        }
        if (combined.Contains("WEDDING") && !tags.Contains("Wedding"))
        {
            tags.Add("Wedding");
        }
        if (combined.Contains("STATE PARK") || combined.Contains("TRAILHEAD"))
        {
            tags.Add("Park / Outdoors");
        }

        if (combined.Contains("REBAR") && !tags.Contains("Rebar"))
        {
            tags.Add("Rebar");
        }
        // "BEFORE POUR" earns the Pre-Pour tag even though it is not one of the rebar words that
        // set the RebarPrePour kind.
        if (combined.Contains("BEFORE POUR") || combined.Contains("PRE-POUR") || combined.Contains("PREPOUR"))
        {
            if (!tags.Contains("Pre-Pour"))
            {
                tags.Add("Pre-Pour");
            }
        }
        // "INSPECTION CARD" also matches here, so such a sign gets both "Permit Card"-group
        // handling and an "Inspection" tag.
        if (combined.Contains("INSPECTION") || combined.Contains("APPROVED"))
        {
            tags.Add("Inspection");
        }

        // Only the first match is used: "4000 PSI" or "4000PSI" gives "4000 PSI", while "3200 PSI"
        // gives nothing and "14000 PSI" fails the leading word boundary.
        var psiMatch = PsiRegex().Match(combined);
        if (psiMatch.Success)
        {
            tags.Add(psiMatch.Groups[1].Value + " PSI");
        }
        // A number takes 4 to 14 letters, digits or dashes with at least one digit, so words such
        // as "PERMIT APPROVED" are passed over for the real number.
        var permitNo = PermitNumRegex().Match(combined);
        // "PERMIT #: BLD-0457" gives "Permit #BLD-0457"; only the first match is taken.
        if (permitNo.Success)
        {
            tags.Add("Permit #" + permitNo.Groups[1].Value);
        }
        // Same rule as the permit number: "DELIVERY TICKET NO. 88213" gives "Ticket #88213".
        var ticketNo = TicketNumRegex().Match(combined);
        if (ticketNo.Success)
        {
            tags.Add("Ticket #" + ticketNo.Groups[1].Value);
        }
        // "9.5 CY" gives "9.5 CY" and "10 CUBIC YARDS" gives "10 CY"; at most three whole digits
        // and one decimal digit are captured.
        var cyNo = CubicYardsRegex().Match(combined);
        if (cyNo.Success)
        {
            tags.Add(cyNo.Groups[1].Value + " CY");
        }

        // Duplicates are dropped ignoring case, keeping the first occurrence and the order tags
        // were added.
        return (kind, tags.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Accepts a plain JSON string, or an object whose string "value" property holds it, which is
    /// the shape ConvertTo-Json can give a string carrying extra properties; anything else yields
    /// null and the result line is skipped.
    /// </summary>
    private static string? JsonText(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Object when element.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String => v.GetString(),
            _ => null,
        };
    }

    /// <summary>
    /// Reasons the last OCR run had problems (no OCR language installed, a photo that could
    /// not be read, and so on). Empty when everything went fine.
    /// </summary>
    public static IReadOnlyList<string> LastProblems { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Run built-in Windows OCR over many photos inside one Windows PowerShell helper process.
    /// It writes one JSON line per photo that has readable text, and reports its progress as
    /// "@N" lines. The results are returned keyed by the same path strings you passed in;
    /// problems are kept in LastProblems.
    /// </summary>
    public static async Task<Dictionary<string, string>> RunWindowsNativeOcrBatchAsync(
        IReadOnlyList<string> filePaths,
        CancellationToken ct,
        IProgress<(int done, int total, string label)>? progress = null)
    {
        // Keys compare ignoring case, like Windows paths; if the helper reports a path twice the
        // later text wins.
        var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var problems = new List<string>();
        // LastProblems points at this live list from the start, so it is replaced even when the
        // method returns early, and fills as problem lines arrive.
        LastProblems = problems;
        if (filePaths.Count == 0 || !OperatingSystem.IsWindows())
        {
            return results;
        }

        // A GUID in the name keeps concurrent runs from sharing a list file; paths travel through
        // this file and not on the command line.
        var tempListFile = Path.Combine(Path.GetTempPath(), $"sitefiler_ocr_{Guid.NewGuid():N}.txt");

        try
        {
            // One path per line in UTF-8, which the script reads back with Get-Content -Encoding
            // UTF8, so non-ASCII file names survive the round trip.
            await File.WriteAllLinesAsync(tempListFile, filePaths, Encoding.UTF8, ct).ConfigureAwait(false);

            // Prefer Windows PowerShell from the system folder.
            var powerShellExe = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            // The bare name lets process start search PATH when the system copy is absent.
            if (!File.Exists(powerShellExe))
            {
                powerShellExe = "powershell.exe";
            }

            // Standard output is decoded as UTF-8 to match the script setting
            // [Console]::OutputEncoding; standard error is not redirected and is not read.
            var startInfo = new ProcessStartInfo(powerShellExe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };

            // -NoProfile keeps profile scripts from running and printing lines that would be mixed
            // into the parsed output.
            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-NonInteractive");
            startInfo.ArgumentList.Add("-ExecutionPolicy");
            startInfo.ArgumentList.Add("Bypass");
            startInfo.ArgumentList.Add("-Command");
            // The script speaks a line protocol: "@N" before each list line (blank and missing
            // paths included), "!where: message" for problems, and compressed JSON with path and
            // text for each photo whose OCR text is not blank. Setup failure or no OCR engine
            // prints a single "!" line and exits with code 0, and images over MaxImageDimension on
            // either side are skipped without a message.
            startInfo.ArgumentList.Add(@"$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8
function Say-Problem($where, $err) {
    Write-Output ('!' + $where + ': ' + (([string]$err.Exception.Message) -replace '\s+', ' '))
}
try {
    Add-Type -AssemblyName System.Runtime.WindowsRuntime
    try { $null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime] } catch { }
    try { $null = [Windows.Storage.Streams.RandomAccessStream, Windows.Storage.Streams, ContentType = WindowsRuntime] } catch { }
    try { $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime] } catch { }
    try { $null = [Windows.Graphics.Imaging.SoftwareBitmap, Windows.Graphics, ContentType = WindowsRuntime] } catch { }
    try { $null = [Windows.Media.Ocr.OcrEngine, Windows.Media, ContentType = WindowsRuntime] } catch { }
    try { $null = [Windows.Globalization.Language, Windows.Globalization, ContentType = WindowsRuntime] } catch { }

    $asTaskGeneric = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
        $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1'
    })[0]
    if (-not $asTaskGeneric) { throw 'AsTask helper not found' }

    $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages()
    if (-not $engine) {
        $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage((New-Object Windows.Globalization.Language('en-US')))
    }
} catch {
    Say-Problem 'OCR setup' $_
    exit 0
}
if (-not $engine) {
    Write-Output '!OCR setup: Windows has no OCR language installed for this PC (Settings > Time and language > Language and region).'
    exit 0
}

function Await-WinRt($op, $resultType) {
    $task = $asTaskGeneric.MakeGenericMethod($resultType).Invoke($null, @($op))
    $task.Wait(-1) | Out-Null
    return $task.Result
}

$listPath = $env:SITEFILER_ARG0
if (-not $listPath -or -not (Test-Path -LiteralPath $listPath)) {
    Write-Output '!OCR setup: the photo list was not passed to the helper.'
    exit 0
}
$maxSide = [Windows.Media.Ocr.OcrEngine]::MaxImageDimension
$files = Get-Content -LiteralPath $listPath -Encoding UTF8
$n = 0
foreach ($line in $files) {
    # Lines read by Get-Content carry hidden extra properties that would end up in the JSON; take the plain text.
    $f = $line.ToString()
    $n++
    Write-Output ('@' + $n)
    if ([string]::IsNullOrWhiteSpace($f) -or -not (Test-Path -LiteralPath $f)) { continue }
    $stream = $null
    $bmp = $null
    try {
        $sf = Await-WinRt ([Windows.Storage.StorageFile]::GetFileFromPathAsync($f)) ([Windows.Storage.StorageFile])
        $stream = Await-WinRt ($sf.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
        $decoder = Await-WinRt ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
        if ($decoder.PixelWidth -gt $maxSide -or $decoder.PixelHeight -gt $maxSide) { continue }
        $bmp = Await-WinRt ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
        $ocr = Await-WinRt ($engine.RecognizeAsync($bmp)) ([Windows.Media.Ocr.OcrResult])
        if ($ocr -and -not [string]::IsNullOrWhiteSpace($ocr.Text)) {
            Write-Output (@{ path = $f; text = $ocr.Text.ToString() } | ConvertTo-Json -Compress)
        }
    } catch {
        Say-Problem ([System.IO.Path]::GetFileName($f)) $_
    } finally {
        if ($bmp) { $bmp.Dispose() }
        if ($stream) { $stream.Dispose() }
    }
}");

            // The script reads the list path from this variable as $env:SITEFILER_ARG0.
            startInfo.Environment["SITEFILER_ARG0"] = tempListFile;

            using var process = new Process { StartInfo = startInfo };
            process.Start();

            // On cancellation the whole helper process tree is killed; the exceptions caught are
            // the ones raised when the process is already gone or cannot be killed.
            using var killOnCancel = ct.Register(() =>
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                }
            });

            while (true)
            {
                // Returns null once the helper closes its output; cancellation raises
                // OperationCanceledException, which no catch below handles, so it reaches the
                // caller after the list file is deleted.
                var line = await process.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false);
                if (line == null)
                {
                    break;
                }

                var trimmed = line.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                // "@3" reports 3 of filePaths.Count, and the totals agree because the script
                // numbers every list line.
                if (trimmed[0] == '@')
                {
                    if (int.TryParse(trimmed.AsSpan(1), out var done))
                    {
                        progress?.Report((done, filePaths.Count, $"Reading text in photos with Windows OCR ({done:N0}/{filePaths.Count:N0})…"));
                    }
                    continue;
                }

                if (trimmed[0] == '!')
                {
                    // At most 200 problems are kept; later ones are dropped, with the leading "!"
                    // removed from those kept.
                    if (problems.Count < 200)
                    {
                        problems.Add(trimmed[1..].Trim());
                    }
                    continue;
                }

                // Any other output, such as stray text from the helper, is ignored.
                if (trimmed[0] != '{')
                {
                    continue;
                }

                try
                {
                    using var doc = JsonDocument.Parse(trimmed);
                    if (doc.RootElement.TryGetProperty("path", out var pathEl) &&
                        doc.RootElement.TryGetProperty("text", out var textEl))
                    {
                        var path = JsonText(pathEl);
                        var text = JsonText(textEl);
                        // Malformed JSON is skipped by the catch below; a line with a missing
                        // field, a non-string value or blank text adds nothing.
                        if (path != null && text != null && !string.IsNullOrWhiteSpace(text))
                        {
                            results[path] = text;
                        }
                    }
                }
                catch (JsonException)
                {
                }
            }

            // Output has already been drained to its end, so this only waits for the process to
            // finish; its exit code is not checked.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Failing to start or read the helper becomes one problem entry, and any results read
            // before the failure are still returned.
            problems.Add("OCR helper could not run: " + ex.Message);
        }
        finally
        {
            // Deleting the list file is best effort and also runs after cancellation or failure.
            try
            {
                if (File.Exists(tempListFile))
                {
                    File.Delete(tempListFile);
                }
            }
            catch (IOException)
            {
            }
        }

        return results;
    }

    /// <summary>
    /// Only these six strengths are recognized; input is already upper case, so no case-insensitive
    /// option is needed.
    /// </summary>
    [GeneratedRegex(@"\b(3000|3500|4000|4500|5000|6000)\s*PSI\b", RegexOptions.Compiled)]
    private static partial Regex PsiRegex();

    /// <summary>
    /// An optional "NO.", "NO", "#" or "NUMBER" label and an optional ":" or "-" may sit between
    /// the word and the number, with spaces allowed around each.
    /// </summary>
    [GeneratedRegex(@"PERMIT\s*(?:NO\.?|#|NUMBER)?\s*[:\-]?\s*((?=[A-Z0-9\-]{0,13}\d)[A-Z0-9\-]{4,14})", RegexOptions.Compiled)]
    private static partial Regex PermitNumRegex();

    /// <summary>
    /// Same shape as the permit pattern, keyed on "TICKET".
    /// </summary>
    [GeneratedRegex(@"TICKET\s*(?:NO\.?|#|NUMBER)?\s*[:\-]?\s*((?=[A-Z0-9\-]{0,13}\d)[A-Z0-9\-]{4,14})", RegexOptions.Compiled)]
    private static partial Regex TicketNumRegex();

    /// <summary>
    /// "YDS" and "YARD" or "YARDS", with or without "CUBIC", are accepted after the number.
    /// </summary>
    [GeneratedRegex(@"\b(\d{1,3}(?:\.\d)?)\s*(?:CY|CUBIC\s*YARDS?|YDS)\b", RegexOptions.Compiled)]
    private static partial Regex CubicYardsRegex();
}
