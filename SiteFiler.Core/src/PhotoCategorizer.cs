/*
 * Chooses a PhotoCategory for each job photo by combining a category from an ONNX Runtime model,
 * run on a 224×224 RGB image, with file-name and OCR document-kind rules. RunBatchAsync creates
 * one categorizer for the batch, loads each photo's pixels through a caller-supplied function and
 * classifies photos in parallel. Decide makes the final choice for every photo, both with a model
 * result and when the model or a single image is unavailable. The categorizer owns its inference
 * session, which is released when the batch finishes.
 */
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SiteFiler.Core;

/// <summary>
/// CLIP-style zero-shot photo sorter (People, Pets, Scenery, Food, Art, …).
/// </summary>
public sealed partial class PhotoCategorizer : IDisposable
{
    /// <summary>
    /// Loaded images must hold exactly 224 × 224 × 3 = 150,528 bytes, one byte each for R, G and B
    /// per pixel.
    /// </summary>
    public const int ImageSize = 224;

    private const string ModelResource = "SiteFiler.Core.category_model.onnx";
    private const string PromptResource = "SiteFiler.Core.category_prompts.bin";
    private const float LogitScale = 50f;
    private const float MinimumConfidence = 0.40f;
    private static readonly float[] Mean = { 0.48145467f, 0.4578275f, 0.40821072f };
    private static readonly float[] Std = { 0.26862955f, 0.2613026f, 0.2757771f };

    private readonly InferenceSession session;
    private readonly string inputName;
    private readonly PhotoCategory[] promptCategories;
    private readonly float[][] promptEmbeddings;

    private PhotoCategorizer(InferenceSession session, PhotoCategory[] promptCategories, float[][] promptEmbeddings)
    {
        this.session = session;
        // The model is fed through its first declared input.
        inputName = session.InputMetadata.Keys.First();
        this.promptCategories = promptCategories;
        this.promptEmbeddings = promptEmbeddings;
    }

    /// <summary>
    /// Final category for a photo. Screenshots are decided by file name or the picture;
    /// contractor paperwork and signs become Documents unless the picture found something more specific.
    /// </summary>
    public static PhotoCategory Decide(JobPhoto photo, PhotoCategory? fromPicture)
    {
        // File names win over everything: "Screenshot_12.png" or "Screen Shot 1.png" becomes
        // Screenshots whatever the picture shows.
        if (photo.FileName.Contains("screenshot", StringComparison.OrdinalIgnoreCase)
            || photo.FileName.StartsWith("Screen Shot", StringComparison.OrdinalIgnoreCase))
        {
            return PhotoCategory.Screenshots;
        }

        if (fromPicture is PhotoCategory.Screenshots)
        {
            return PhotoCategory.Screenshots;
        }

        // Only these three document kinds are pulled into Documents; a RebarPrePour or
        // BlueprintOrSpec photo follows the picture.
        if (photo.DocKind is ContractorDocKind.PermitCard or ContractorDocKind.DeliveryTicket or ContractorDocKind.WhiteboardNotes)
        {
            // A specific picture result still wins: a PermitCard photo seen as People stays
            // People, but one seen as Misc becomes Documents.
            if (fromPicture is null or PhotoCategory.Misc or PhotoCategory.Documents)
            {
                return PhotoCategory.Documents;
            }
        }

        return fromPicture ?? PhotoCategory.Misc;
    }

    public static async Task<bool> RunBatchAsync(
        IReadOnlyList<JobPhoto> photos,
        Func<string, byte[]?> loadRgb224,
        IProgress<(int done, int total, string label)>? progress,
        CancellationToken ct)
    {
        // An empty batch counts as success without loading the model.
        if (photos.Count == 0)
        {
            return true;
        }

        // Model creation runs on the thread pool, and the using releases the session once the
        // batch is done.
        using var categorizer = await Task.Run(() => TryCreate(), ct).ConfigureAwait(false);
        if (categorizer is null)
        {
            // Without a model every photo is still categorized by the rules alone; false tells the
            // caller the picture step did not run.
            foreach (var photo in photos)
            {
                photo.Category = Decide(photo, null);
            }

            return false;
        }

        var done = 0;
        // Half the processors, kept between 1 and 8: 12 cores give 6, 2 give 1, 32 give 8.
        var options = new ParallelOptions
        {
            CancellationToken = ct,
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 8),
        };

        // loadRgb224 is called from several threads at once, so it must tolerate concurrent calls.
        await Task.Run(() => Parallel.ForEach(photos, options, photo =>
        {
            PhotoCategory? fromPicture = null;
            try
            {
                var filePath = photo.LocalStagingPath ?? photo.SourcePath;
                var rgb = loadRgb224(filePath);
                // A null or wrongly sized buffer leaves fromPicture null, so Decide falls back to
                // the rules.
                if (rgb is not null && rgb.Length == ImageSize * ImageSize * 3)
                {
                    var (category, _) = categorizer.Classify(rgb);
                    fromPicture = category;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }

            photo.Category = Decide(photo, fromPicture);
            // The counter is shared across threads; progress goes out every fifth photo and on the
            // last, so 12 photos report 5, 10 and 12, possibly out of order.
            var count = Interlocked.Increment(ref done);
            if (count % 5 == 0 || count == photos.Count)
            {
                progress?.Report((count, photos.Count, $"Sorting photos into People, Pets, Scenery, Art… ({count:N0}/{photos.Count:N0})"));
            }
        }), ct).ConfigureAwait(false);

        return true;
    }

    public void Dispose() => session.Dispose();
}
