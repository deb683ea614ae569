/*
 * Files the selected photos of each selected cluster into folders under the output root, one
 * cluster at a time and one photo at a time. For each photo it picks a target folder from the
 * category mode, skips content that is already filed, copies or moves the file under a free name,
 * writes any OCR sidecar and queues a catalog record. Photos are also grouped into sheets per
 * folder, and each sheet then gets a JSON manifest and, if requested, an HTML page. The queued
 * catalog records are upserted and saved in a finally block, so an interrupted run still records
 * what it filed.
 */
using System.Text;
using System.Text.Json;

namespace SiteFiler.Core;

public static class PhotoFiler
{
    public static async Task<FilingSummary> FileClustersAsync(
        IReadOnlyList<PhotoCluster> clusters,
        string outputRootFolder,
        GhostCatalog catalog,
        bool copyInsteadOfMove,
        bool generateHtmlSheet,
        IProgress<(int Filed, int TotalPhotos, string CurrentState)>? progress,
        CancellationToken ct,
        CategoryFolderMode categoryFolders = CategoryFolderMode.None)
    {
        // A cluster qualifies only if it is selected and has at least one selected photo, and
        // totalPhotos counts just the selected photos, so the progress total matches the photos
        // the inner loop visits.
        var selectedClusters = clusters.Where(c => c.IsSelected && c.Photos.Any(p => p.IsSelected)).ToList();
        var totalPhotos = selectedClusters.Sum(c => c.Photos.Count(p => p.IsSelected));
        var processed = 0;
        var copied = 0;
        var duplicates = 0;
        var ocrDocs = 0;
        var createdFolders = new List<string>();
        var newCatalogRecords = new List<CatalogRecord>();

        try
        {
            foreach (var cluster in selectedClusters)
            {
                ct.ThrowIfCancellationRequested();

                var customerFolder = cluster.TargetCustomerFolder;
                var dateSlug = cluster.DateFolder;
                var clusterDir = Path.Combine(outputRootFolder, cluster.TargetRelativePath);

                // Without a matched job, the customer folder name stands in with underscores
                // turned into spaces (for example "Smith_Farm" becomes "Smith Farm"), and the
                // cluster's GPS summary stands in for the address.
                var customerName = cluster.MatchedJob?.CustomerName ?? customerFolder.Replace('_', ' ');
                var jobName = cluster.MatchedJob?.JobName ?? "Event & Location Group";
                var customerAddress = cluster.MatchedJob?.CustomerAddress ?? cluster.GpsSummary;

                // Maps each sheet folder to the photos listed on that folder's manifest and HTML
                // page. Keys are compared case-insensitively, so paths that differ only in letter
                // case share one sheet.
                var sheets = new Dictionary<string, List<JobPhoto>>(StringComparer.OrdinalIgnoreCase);

                foreach (var photo in cluster.Photos.Where(p => p.IsSelected))
                {
                    ct.ThrowIfCancellationRequested();
                    // The counter advances before the existence check, so a photo whose source
                    // file is missing still moves the progress forward. It is not filed, not put
                    // on a sheet and not cataloged.
                    processed++;

                    var sourcePath = photo.LocalStagingPath ?? photo.SourcePath;
                    if (!File.Exists(sourcePath))
                    {
                        continue;
                    }

                    // Destination depends on the Category sub-foldering mode:
                    //   None          -> <event>\
                    //   InsideEvent   -> <event>\<Category>\
                    //   CategoryFirst -> <Category>\<event-path>\
                    var categoryName = photo.Category.ToString();
                    var targetDir = categoryFolders switch
                    {
                        CategoryFolderMode.InsideEvent => Path.Combine(clusterDir, categoryName),
                        CategoryFolderMode.CategoryFirst => Path.Combine(outputRootFolder, categoryName, cluster.TargetRelativePath),
                        _ => clusterDir
                    };
                    // In CategoryFirst mode each category folder is its own sheet. In the other
                    // modes one sheet sits at the event folder, and InsideEvent photos appear on
                    // it under their category sub-folder path (see RelativeFileName).
                    var sheetKey = categoryFolders == CategoryFolderMode.CategoryFirst ? targetDir : clusterDir;

                    Directory.CreateDirectory(targetDir);
                    if (!createdFolders.Contains(sheetKey, StringComparer.OrdinalIgnoreCase))
                    {
                        createdFolders.Add(sheetKey);
                    }

                    if (!sheets.TryGetValue(sheetKey, out var sheetList))
                    {
                        sheets[sheetKey] = sheetList = [];
                    }

                    sheetList.Add(photo);

                    var currentState = Path.GetRelativePath(outputRootFolder, targetDir) + "\\";
                    // Math.Max keeps the reported total at least 1.
                    progress?.Report((processed, Math.Max(1, totalPhotos), $"Filing {photo.FileName} \u2192 {currentState}"));

                    // The sample hash is computed only when missing. It is needed below to
                    // recognise an identical file already at the destination and is stored in the
                    // catalog record.
                    if (string.IsNullOrWhiteSpace(photo.SampleHash))
                    {
                        photo.SampleHash = ExifReader.ComputeSampleHash(sourcePath, photo.SizeBytes);
                    }

                    var destFile = Path.Combine(targetDir, photo.FileName);
                    var isDuplicate = false;

                    // A same-named file with the same sample hash counts as already filed: nothing
                    // is copied and the photo points at the existing file. If the hash differs, or
                    // the photo has no hash, the name gets a numeric suffix instead.
                    if (File.Exists(destFile))
                    {
                        var existing = new FileInfo(destFile);
                        var existingHash = ExifReader.ComputeSampleHash(destFile, existing.Length);
                        if (!string.IsNullOrWhiteSpace(photo.SampleHash) && photo.SampleHash == existingHash)
                        {
                            photo.FiledPath = destFile;
                            duplicates++;
                            isDuplicate = true;
                        }
                        else
                        {
                            var uniqueBase = Path.GetFileNameWithoutExtension(photo.FileName);
                            var ext = Path.GetExtension(photo.FileName);
                            var idx = 2;
                            // Suffixes start at 2 and rise until a free name is found. For
                            // example, IMG_1.jpg becomes IMG_1_2.jpg, or IMG_1_3.jpg if that name
                            // is taken too.
                            while (File.Exists(destFile))
                            {
                                destFile = Path.Combine(targetDir, $"{uniqueBase}_{idx++}{ext}");
                            }
                        }
                    }

                    if (!isDuplicate)
                    {
                        // FiledPath is set only after the copy or move completes. If it throws,
                        // the photo keeps its previous FiledPath and no record is queued for it.
                        await CopyOrMoveAsync(sourcePath, destFile, copyInsteadOfMove, ct).ConfigureAwait(false);
                        photo.FiledPath = destFile;
                        copied++;
                    }

                    // This also runs for duplicates, so their sidecar is rewritten and counted in
                    // ocrDocs. The sidecar keeps the full photo name, for example
                    // IMG_1.jpg.ocr.txt.
                    if (!string.IsNullOrWhiteSpace(photo.OcrText))
                    {
                        ocrDocs++;
                        // Write a sidecar text file immediately next to the photo for each document.
                        await File.WriteAllTextAsync(destFile + ".ocr.txt", photo.OcrText, Encoding.UTF8, ct).ConfigureAwait(false);
                    }

                    // Append to the GhostFinder catalog. Ghost Catalog rows carry their folder
                    // path so the file can be found after the original is moved/renamed.
                    var recordText = $"{customerName} {jobName} {customerAddress} {photo.CategoryLabel} {photo.DocKindLabel} {string.Join(' ', photo.Tags)} {photo.OcrText}";
                    // Duplicates get a record too, pointing at the existing file. The embedding
                    // comes from the combined customer, job, address, label, tag and OCR text, so
                    // the record can be searched by any of them.
                    newCatalogRecords.Add(new CatalogRecord
                    {
                        Id = photo.Id,
                        FileName = Path.GetFileName(destFile),
                        FiledPath = destFile,
                        CustomerName = customerName,
                        JobName = jobName,
                        CustomerAddress = customerAddress,
                        DateFolder = dateSlug,
                        DateTaken = photo.DateTaken,
                        Latitude = photo.Latitude,
                        Longitude = photo.Longitude,
                        CameraModel = photo.CameraModel,
                        Resolution = photo.Resolution,
                        SizeBytes = photo.SizeBytes,
                        SampleHash = photo.SampleHash,
                        DocKind = photo.DocKind,
                        Category = photo.Category,
                        OcrText = photo.OcrText,
                        Tags = photo.Tags.ToList(),
                        Embedding = GhostCatalog.ComputeEmbeddingVector(recordText)
                    });
                }

                // Write per-photo-sheet manifest + HTML sheets into each sub-folder.
                foreach (var (sheetDir, sheetPhotos) in sheets)
                {
                    // The property names of this anonymous object become the JSON keys of the
                    // manifest. Photo file paths are relative to the sheet folder.
                    var manifest = new
                    {
                        GeneratedUtc = DateTimeOffset.UtcNow,
                        Customer = customerName,
                        Job = jobName,
                        Address = customerAddress,
                        Date = dateSlug,
                        CenterLatitude = cluster.CenterLatitude,
                        CenterLongitude = cluster.CenterLongitude,
                        MatchConfidence = cluster.MatchConfidence,
                        MatchReason = cluster.MatchReason,
                        Photos = sheetPhotos.Select(p => new
                        {
                            File = RelativeFileName(sheetDir, p),
                            Category = p.CategoryLabel,
                            DateTaken = p.DateTaken,
                            Latitude = p.Latitude,
                            Longitude = p.Longitude,
                            DocumentType = p.DocKindLabel,
                            Tags = p.Tags,
                            OcrText = p.OcrText,
                            Sha256Sample = p.SampleHash
                        })
                    };

                    // The manifest overwrites any earlier job_manifest.json in the same folder, so
                    // a rerun lists only the photos filed in that run.
                    await File.WriteAllTextAsync(Path.Combine(sheetDir, "job_manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, ct).ConfigureAwait(false);

                    if (generateHtmlSheet)
                    {
                        var htmlPath = Path.Combine(sheetDir, "Job_Photo_Sheet.html");
                        var html = BuildPrintableJobSheetHtml(cluster, sheetDir, sheetPhotos, customerName, jobName, customerAddress);
                        await File.WriteAllTextAsync(htmlPath, html, Encoding.UTF8, ct).ConfigureAwait(false);
                    }
                }

                // Set only after every photo and every sheet of the cluster is written. A
                // cancellation or error part-way leaves the cluster unfiled.
                cluster.IsFiled = true;
            }
        }
        finally
        {
            // Append the newly filed photos to the GhostFinder catalog — including on
            // cancellation, so an interrupted filing still records what it already copied.
            if (newCatalogRecords.Count > 0)
            {
                // Runs on success, cancellation and error alike. Only records for photos that were
                // copied or matched as duplicates are in the list, and nothing is saved when the
                // list is empty.
                catalog.UpsertRange(newCatalogRecords);
                catalog.Save(outputRootFolder);
            }
        }

        // The first value is the number of selected clusters, not a count of those with IsFiled
        // set. createdFolders holds sheet folders, which in InsideEvent mode are the event folders
        // rather than the category sub-folders.
        return new FilingSummary(selectedClusters.Count, copied, duplicates, ocrDocs, createdFolders);
    }

    /// <summary>
    /// The photo's manifest-relative path: just the file name normally, but
    /// folder-prefixed when the photo sits below its folder's own sheet.
    /// </summary>
    private static string RelativeFileName(string sheetDir, JobPhoto photo)
    {
        // Separators become forward slashes so the path works in JSON and HTML. For example, sheet
        // C:\Out\Evt and filed C:\Out\Evt\Damage\a.jpg give "Damage/a.jpg". A photo with no
        // FiledPath falls back to its bare file name.
        var filed = photo.FiledPath;
        return filed is null
            ? photo.FileName
            : Path.GetRelativePath(sheetDir, filed).Replace('\\', '/');
    }

    /// <summary>
    /// Runs the blocking file operation on the thread pool. The token is checked only before the
    /// copy or move starts, so an operation already running finishes. Both operations overwrite the
    /// destination, which FileClustersAsync has already chosen as a free name.
    /// </summary>
    private static Task CopyOrMoveAsync(string source, string dest, bool copy, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            if (copy)
            {
                File.Copy(source, dest, overwrite: true);
                return;
            }

            File.Move(source, dest, overwrite: true);
        }, ct);
    }

    /// <summary>
    /// Builds one self-contained page with inline CSS and a card per photo, in the order given.
    /// Customer, job, address, GPS, match reason, labels and OCR text are HTML-encoded before they
    /// are inserted.
    /// </summary>
    private static string BuildPrintableJobSheetHtml(PhotoCluster cluster, string sheetDir, IReadOnlyList<JobPhoto> photos, string customerName, string jobName, string customerAddress)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html lang='en'><head><meta charset='utf-8'/>");
        sb.AppendLine($"<title>{System.Net.WebUtility.HtmlEncode(customerName)} — {cluster.DateFolder} Event &amp; Photo Summary</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:'Segoe UI',system-ui,sans-serif;color:#172B36;background:#F5F8F7;margin:0;padding:32px;}");
        sb.AppendLine(".sheet{max-width:1040px;margin:0 auto;background:#fff;border:1px solid #E3EAE9;border-radius:12px;padding:28px;}");
        sb.AppendLine(".hdr{border-bottom:2px solid #087E78;padding-bottom:16px;margin-bottom:22px;display:flex;justify-content:space-between;align-items:flex-start;}");
        sb.AppendLine(".badge{background:#E8F2EE;color:#087E78;padding:4px 10px;border-radius:6px;font-size:12px;font-weight:600;display:inline-block;}");
        sb.AppendLine(".grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(300px,1fr));gap:18px;}");
        sb.AppendLine(".card{border:1px solid #E3EAE9;border-radius:10px;overflow:hidden;background:#fff;}");
        sb.AppendLine(".card img{width:100%;height:210px;object-fit:cover;background:#0A1A30;display:block;}");
        sb.AppendLine(".card-body{padding:12px 14px;}");
        sb.AppendLine(".ocr{background:#F8FAFC;border-left:3px solid #F5B93F;padding:8px 10px;font-family:Consolas,monospace;font-size:12px;white-space:pre-wrap;margin-top:8px;color:#1E293B;}");
        // When printed, the page background, padding and sheet border are removed so the cards
        // print on plain paper.
        sb.AppendLine("@media print{body{background:#fff;padding:0;}.sheet{border:none;}}");
        sb.AppendLine("</style></head><body><div class='sheet'>");
        sb.AppendLine("<div class='hdr'><div>");
        sb.AppendLine("<div style='color:#087E78;font-weight:700;font-size:11px;letter-spacing:0.08em;'>RIVETS PHOTO OFFLOAD &amp; ORGANIZE · EVENT &amp; LOCATION PHOTO SUMMARY</div>");
        sb.AppendLine($"<h1 style='margin:4px 0 6px 0;font-size:24px;'>{System.Net.WebUtility.HtmlEncode(customerName)} — {System.Net.WebUtility.HtmlEncode(jobName)}</h1>");
        sb.AppendLine($"<div style='color:#697B85;font-size:14px;'>Location: <strong>{System.Net.WebUtility.HtmlEncode(customerAddress)}</strong> · Date: <strong>{cluster.DateFolder}</strong></div>");
        sb.AppendLine($"<div style='color:#697B85;font-size:12px;margin-top:4px;'>{System.Net.WebUtility.HtmlEncode(cluster.GpsSummary)} · {System.Net.WebUtility.HtmlEncode(cluster.MatchReason)}</div>");
        sb.AppendLine("</div><div class='badge'>Grouped by GPS &amp; Date</div></div>");

        sb.AppendLine("<div class='grid'>");
        foreach (var photo in photos)
        {
            // File names can carry URL-reserved characters (%, #, ?) that break
            // the browser's img src decoding, so both href and src are
            // percent-encoded; titles and alt text show the readable name.
            // Paths are relative to the sheet, which sits in the folder's root.
            var relative = RelativeFileName(sheetDir, photo);
            // The readable name is the last path segment, without any category folder prefix.
            var display = Path.GetFileName(relative);
            // Each segment is escaped separately so the slashes still separate folders. For
            // example, "Damage/a #1.jpg" becomes "Damage/a%20%231.jpg", which is then HTML-encoded
            // for the attribute.
            var href = string.Join('/', relative.Split('/').Select(Uri.EscapeDataString));
            sb.AppendLine("<div class='card'>");
            sb.AppendLine($"<img src='{System.Net.WebUtility.HtmlEncode(href)}' alt='{System.Net.WebUtility.HtmlEncode(display)}'/>");
            sb.AppendLine($"<div class='card-body'>");
            sb.AppendLine($"<div style='display:flex;justify-content:space-between;align-items:center;'><strong>{System.Net.WebUtility.HtmlEncode(display)}</strong><span class='badge'>{System.Net.WebUtility.HtmlEncode(photo.CategoryLabel)}</span></div>");
            sb.AppendLine($"<div style='color:#697B85;font-size:12px;margin-top:4px;'>{System.Net.WebUtility.HtmlEncode(photo.DateLabel)} · {System.Net.WebUtility.HtmlEncode(photo.GpsLabel)}</div>");
            // The OCR block appears only for photos with text. The ocr class uses pre-wrap so the
            // text keeps its line breaks.
            if (!string.IsNullOrWhiteSpace(photo.OcrText))
            {
                sb.AppendLine($"<div class='ocr'>{System.Net.WebUtility.HtmlEncode(photo.OcrText)}</div>");
            }
            sb.AppendLine($"</div></div>");
        }
        sb.AppendLine("</div></div></body></html>");

        return sb.ToString();
    }
}
