using SiteFiler.Core;

namespace SiteFiler.Tests;

public class ArchiveModelsTests
{
    [Fact]
    public void TargetRelativePathFollowsTheStructureMode()
    {
        var cluster = new PhotoCluster { Date = new DateOnly(2024, 3, 15), AutoPlaceName = "Salt Lake City_UT" };

        Assert.Equal(Path.Combine("Events", "Salt Lake City_UT", "2024-03-15"), cluster.TargetRelativePath);
        cluster.StructureMode = FilingStructureMode.JobsByPlaceAndDate;
        Assert.Equal(Path.Combine("Jobs", "Salt Lake City_UT", "2024-03-15"), cluster.TargetRelativePath);
        cluster.StructureMode = FilingStructureMode.ChronologicalEvents;
        Assert.Equal(Path.Combine("Events", "2024", "2024-03-15_Salt Lake City_UT"), cluster.TargetRelativePath);
    }

    [Fact]
    public void AssigningAJobTakesItsFolderAndScoresAnUnscoredCluster()
    {
        var job = new GalviNorJob { CustomerName = "Smith Family", JobName = "Deck" };
        var unscored = new PhotoCluster { Date = new DateOnly(2024, 3, 15), MatchedJob = job };
        var scored = new PhotoCluster { Date = new DateOnly(2024, 3, 15), MatchConfidence = 60 };
        var raised = new List<string?>();
        scored.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        scored.MatchedJob = job;

        Assert.Equal("Smith Family", unscored.CustomCustomerFolder);
        Assert.Equal(100, unscored.MatchConfidence);
        Assert.Equal("Assigned to Smith Family — Deck", unscored.MatchReason);
        Assert.Equal(60, scored.MatchConfidence);
        Assert.Contains(nameof(PhotoCluster.CustomCustomerFolder), raised);
    }

    [Fact]
    public void BlankOrDotsOnlyFolderNamesFallBack()
    {
        Assert.Equal("Event_Group", GalviNorJob.SanitizeFolderName("  "));
        Assert.Equal("Event_Group", GalviNorJob.SanitizeFolderName("..."));
    }
}
