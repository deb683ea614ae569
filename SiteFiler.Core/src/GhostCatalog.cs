/*
 * Keeps an in-memory list of catalog records, loads and saves it as JSON, and ranks records for a
 * text query. Every read or write of the list happens under one lock; Search copies the list under
 * it and filters and scores the copy. A record's score counts which fields hold each query token,
 * plus the similarity between the query's hashed word vector and the record's Embedding.
 */
using System.Text.Json;

namespace SiteFiler.Core
{
    /// <summary>
    /// Local JSON keyword catalog with hashed embedding-based search.
    /// </summary>
    public sealed class GhostCatalog
    {
        private readonly List<CatalogRecord> records = [];
        private readonly object sync = new();

        public static string DefaultCatalogPath => Path.Combine(AppSettings.Folder, "ghost_catalog.json");

        public IReadOnlyList<CatalogRecord> All
        {
            get
            {
                lock (sync)
                {
                    // Returns a new array, newest first, so callers can enumerate it without
                    // holding the lock.
                    return records.OrderByDescending(r => r.DateTaken).ToArray();
                }
            }
        }

        public int Count
        {
            get
            {
                lock (sync)
                {
                    return records.Count;
                }
            }
        }

        public void Load(string? customPath = null)
        {
            string path = customPath ?? DefaultCatalogPath;
            lock (sync)
            {
                // Clearing comes first, so a missing, unreadable or corrupt file leaves the
                // catalog empty rather than keeping earlier records.
                records.Clear();
                try
                {
                    if (File.Exists(path))
                    {
                        string json = File.ReadAllText(path);
                        var list = JsonSerializer.Deserialize<List<CatalogRecord>>(json);
                        // A file holding the JSON literal null deserializes to null and also
                        // leaves the catalog empty.
                        if (list != null)
                        {
                            records.AddRange(list);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    // Ignore an unreadable or corrupt catalog to preserve user workflow
                }
            }
        }

        /// <summary>
        /// Writes every record as the JSON list Load reads, to ghost_catalog.json in the folder.
        /// Best effort, like AppSettings.Save: IO and permission failures are swallowed.
        /// </summary>
        public void Save(string folder)
        {
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, "ghost_catalog.json"), JsonSerializer.Serialize(records));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        public void UpsertRange(IEnumerable<CatalogRecord> items)
        {
            lock (sync)
            {
                foreach (var item in items)
                {
                    // The hash clause also requires equal paths, so a match comes down to
                    // FiledPath compared ignoring case; Photos\A.jpg and photos\a.JPG replace each
                    // other.
                    int idx = records.FindIndex(r => (!string.IsNullOrWhiteSpace(item.SampleHash) && r.SampleHash == item.SampleHash && r.FiledPath.Equals(item.FiledPath, StringComparison.OrdinalIgnoreCase)) || r.FiledPath.Equals(item.FiledPath, StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0)
                    {
                        // The whole record is replaced, and a later item in the same batch with
                        // the same path overwrites an earlier one.
                        records[idx] = item;
                    }
                    else
                    {
                        records.Add(item);
                    }
                }
            }
        }

        public IReadOnlyList<CatalogRecord> Search(string query, ContractorDocKind? kindFilter = null, string? customerFilter = null, PhotoCategory? categoryFilter = null)
        {
            List<CatalogRecord> snapshot;
            lock (sync)
            {
                // Copying under the lock lets scoring run unlocked while other threads upsert or
                // reload.
                snapshot = [.. records];
            }

            IEnumerable<CatalogRecord> baseSet = snapshot;

            if (kindFilter is { } kind)
            {
                baseSet = baseSet.Where(r => r.DocKind == kind);
            }

            if (categoryFilter is { } cat)
            {
                baseSet = baseSet.Where(r => r.Category == cat);
            }

            // The label All Customers counts as no customer filter.
            if (!string.IsNullOrWhiteSpace(customerFilter) && !customerFilter.Equals("All Customers", StringComparison.OrdinalIgnoreCase))
            {
                baseSet = baseSet.Where(r => r.CustomerName.Equals(customerFilter, StringComparison.OrdinalIgnoreCase));
            }

            // With no query the filtered records come back newest first without scoring.
            if (string.IsNullOrWhiteSpace(query))
            {
                return baseSet.OrderByDescending(r => r.DateTaken).ToArray();
            }

            string q = query.Trim();
            // Tokens split only on spaces, while ComputeEmbeddingVector also splits on
            // punctuation.
            string[] tokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            float[] queryVec = ComputeEmbeddingVector(q);

            var scored = new List<(CatalogRecord Record, double Score)>();

            foreach (var r in baseSet)
            {
                string combined = $"{r.CustomerName} {r.JobName} {r.CustomerAddress} {r.DateFolder} {r.FileName} {r.OcrText} {string.Join(' ', r.Tags)} {r.CameraModel} {r.CategoryLabel}";
                bool matchesAll = true;
                double score = 0.0;

                // Each token scores once, at the first tier it hits: OCR text 5, tags 4, customer,
                // address or job name 3.5, any other listed field 2.
                foreach (var tok in tokens)
                {
                    if (r.OcrText.Contains(tok, StringComparison.OrdinalIgnoreCase))
                    {
                        score += 5.0; // Inside text match
                    }
                    else if (r.Tags.Any(t => t.Contains(tok, StringComparison.OrdinalIgnoreCase)))
                    {
                        score += 4.0; // Tag match
                    }
                    else if (r.CustomerName.Contains(tok, StringComparison.OrdinalIgnoreCase) ||
                             r.CustomerAddress.Contains(tok, StringComparison.OrdinalIgnoreCase) ||
                             r.JobName.Contains(tok, StringComparison.OrdinalIgnoreCase))
                    {
                        score += 3.5; // Header metadata match
                    }
                    else if (combined.Contains(tok, StringComparison.OrdinalIgnoreCase))
                    {
                        score += 2.0; // General substring
                    }
                    else
                    {
                        matchesAll = false;
                    }
                }

                // For unit vectors this adds at most 1, enough to reorder records whose keyword
                // scores differ by 0.5.
                double semScore = CosineSimilarity(queryVec, r.Embedding);

                // Every token must hit, except that a multi-token query keeps records scoring 4 or
                // more; for the query roof gutter with only roof in the OCR text, the score of 5
                // keeps the record.
                if (matchesAll || (tokens.Length > 1 && score >= 4.0))
                {
                    scored.Add((r, score + semScore));
                }
            }

            return [.. scored
                .OrderByDescending(s => s.Score)
                .ThenByDescending(s => s.Record.DateTaken)
                .Select(s => s.Record)];
        }

        public static float[] ComputeEmbeddingVector(string text)
        {
            const int dim = 32;
            var vec = new float[dim];
            if (string.IsNullOrWhiteSpace(text)) return vec;

            var tokens = text.ToLowerInvariant().Split([' ', '\t', '\r', '\n', ',', '.', ';', ':', '-', '_', '/', '#', '(', ')'], StringSplitOptions.RemoveEmptyEntries);

            // Only the first 100 tokens count; each adds 1 to one of 32 buckets chosen by a 32-bit
            // FNV-1a hash modulo 32.
            foreach (var t in tokens.Take(100))
            {
                uint h = 2166136261;
                foreach (char c in t)
                {
                    h ^= c;
                    h *= 16777619;
                }
                int idx = (int)(h % dim);
                vec[idx] += 1.0f;
            }

            double norm = 0;
            for (int i = 0; i < dim; i++)
            {
                norm += vec[i] * vec[i];
            }
            norm = Math.Sqrt(norm);
            // Text made only of separators yields no tokens and stays a zero vector, which scores
            // 0 against anything.
            if (norm > 0)
            {
                for (int i = 0; i < dim; i++)
                {
                    // Scales to unit length and rounds to 4 places; if one bucket holds 2 and
                    // another 1, the values become 2/√5 ≈ 0.8944 and 1/√5 ≈ 0.4472.
                    vec[i] = (float)Math.Round(vec[i] / norm, 4);
                }
            }

            return vec;
        }

        private static double CosineSimilarity(float[] a, float[] b)
        {
            // Returns the plain dot product, which equals the cosine only when both vectors have
            // unit length; mismatched or empty lengths give 0.
            if (a.Length != b.Length || a.Length == 0) return 0.0;
            double dot = 0.0;
            for (int i = 0; i < a.Length; i++)
            {
                dot += (double)a[i] * b[i];
            }
            return dot;
        }
    }
}
