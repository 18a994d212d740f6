// The downloads panel's rows: this computer's, a drive's and added links' jobs merged into one list,
// active ones first, finished ones only from today and until cleared, and the overall progress.
using static Gardanor.Downloads.DownloadRows;

namespace Gardanor.Tests.Downloads;

public class DownloadRowsTests
{
    static readonly DateTimeOffset Now = new(2025, 3, 10, 15, 30, 0, TimeSpan.FromHours(1));
    static DateTimeOffset At(double hours) => new DateTimeOffset(2025, 3, 10, 0, 0, 0, TimeSpan.FromHours(1)).AddHours(hours);

    [Fact]
    public void ThisComputerDriveAndAddedJobsMergeActiveFirstThenNewestWithTheirOverallProgress()
    {
        var rows = Build(
            [
                new("a", "Dune", "", ComputerPhase.Downloading, 40, At(1)),
                new("b", "Heat", "", ComputerPhase.Done, null, At(3)),
                new("c", "Alien", "", ComputerPhase.Done, null, At(-2)),
            ],
            [
                new("d", "shelf", "Ran", DriveStatus.Pending, 80, At(2)),
                new("e", "shelf", "Up", DriveStatus.Failed, null, At(4)),
            ],
            [
                new("f", "Big", AddedStatus.Getting, false, 10, At(6), At(6)),
                new("g", "Fargo", AddedStatus.Getting, true, 0, At(5), At(5)),
            ],
            new HashSet<string> { "drive:e" }, StartOfToday(Now));

        // Yesterday's finished film, the cleared drive row and the link not yet handed over are left out.
        Assert.Equal(["added:g", "drive:d", "computer:a", "computer:b"], rows.Select(r => r.Id));
        Assert.Equal(["Your files", "shelf", "This computer", "This computer"], rows.Select(r => r.Place));
        Assert.Equal("a", rows[2].JobId);
        // The added link's 0 reads as unknown and counts for nothing: (80 + 40) / 2.
        Assert.Equal(60, OverallProgress(rows));
        Assert.Null(OverallProgress(rows.Where(r => !r.Active)));
    }

    [Theory]
    [InlineData(ComputerPhase.Waiting, 30.0, "Waiting", true, null)]
    [InlineData(ComputerPhase.Downloading, 130.0, "Downloading", true, 100.0)]
    [InlineData(ComputerPhase.Paused, 42.0, "Paused", true, 42.0)]
    [InlineData(ComputerPhase.Failed, 42.0, "Couldn’t download", false, null)]
    public void AComputerJobShowsItsPhase(ComputerPhase phase, double progress, string state, bool active, double? shown)
    {
        var row = Assert.Single(Build([new("a", "Dune", "", phase, progress, At(1))], [], [], new HashSet<string>(), StartOfToday(Now)));

        Assert.Equal((state, active, shown), (row.State, row.Active, row.Progress));
    }
}
