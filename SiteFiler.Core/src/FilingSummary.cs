using System.Collections.Generic;

namespace SiteFiler.Core;

/// <summary>Outcome of a filing run.</summary>
public sealed record FilingSummary(
    int ClustersFiled,
    int PhotosCopied,
    int DuplicatesSkipped,
    int OcrDocumentsIndexed,
    IReadOnlyList<string> CreatedJobFolders);
