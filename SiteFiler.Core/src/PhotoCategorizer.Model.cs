using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SiteFiler.Core;

public sealed partial class PhotoCategorizer
{
    /// <summary>
    /// Loads the embedded model and prompt embeddings, or returns null when either resource is
    /// missing or the model cannot be loaded, so the caller falls back to name and OCR rules.
    /// </summary>
    private static PhotoCategorizer? TryCreate()
    {
        var assembly = typeof(PhotoCategorizer).Assembly;
        using var modelStream = assembly.GetManifestResourceStream(ModelResource);
        using var promptStream = assembly.GetManifestResourceStream(PromptResource);
        if (modelStream is null || promptStream is null)
        {
            return null;
        }

        try
        {
            using var modelBytes = new MemoryStream();
            modelStream.CopyTo(modelBytes);

            // Prompt file (little-endian): int32 embedding size D, then to the end of the stream
            // entries of an int32 PhotoCategory value followed by D float32s.
            var categories = new List<PhotoCategory>();
            var embeddings = new List<float[]>();
            using var reader = new BinaryReader(promptStream);
            var dimension = reader.ReadInt32();
            while (promptStream.Position < promptStream.Length)
            {
                categories.Add((PhotoCategory)reader.ReadInt32());
                var embedding = new float[dimension];
                for (var i = 0; i < dimension; i++)
                {
                    embedding[i] = reader.ReadSingle();
                }

                embeddings.Add(Normalize(embedding));
            }

            var session = new InferenceSession(modelBytes.ToArray());
            return new PhotoCategorizer(session, categories.ToArray(), embeddings.ToArray());
        }
        catch (Exception ex) when (ex is OnnxRuntimeException or IOException or DllNotFoundException or TypeInitializationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Classifies a 224×224 row-major RGB buffer: the best prompt's category and its softmax
    /// probability, with a null category below MinimumConfidence.
    /// </summary>
    public (PhotoCategory? Category, float Confidence) Classify(byte[] rgb)
    {
        const int plane = ImageSize * ImageSize;
        var input = new DenseTensor<float>(new[] { 1, 3, ImageSize, ImageSize });
        var buffer = input.Buffer.Span;
        for (var p = 0; p < plane; p++)
        {
            for (var c = 0; c < 3; c++)
            {
                buffer[c * plane + p] = (rgb[p * 3 + c] / 255f - Mean[c]) / Std[c];
            }
        }

        using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, input) });
        var image = Normalize(results.First().AsEnumerable<float>().ToArray());

        // Logits are the scaled cosines against each prompt (normalised when loaded); softmax turns
        // them into probabilities.
        var logits = new float[promptEmbeddings.Length];
        for (var i = 0; i < logits.Length; i++)
        {
            var prompt = promptEmbeddings[i];
            var dot = 0f;
            for (var d = 0; d < image.Length && d < prompt.Length; d++)
            {
                dot += image[d] * prompt[d];
            }

            logits[i] = LogitScale * dot;
        }

        var max = logits.Max();
        var sum = logits.Sum(l => MathF.Exp(l - max));
        var best = Array.IndexOf(logits, max);
        var confidence = 1f / sum;
        return (confidence < MinimumConfidence ? null : promptCategories[best], confidence);
    }

    private static float[] Normalize(float[] vector)
    {
        var norm = MathF.Sqrt(vector.Sum(v => v * v));
        return norm > 0 ? vector.Select(v => v / norm).ToArray() : vector;
    }
}
