// PlayController against the stand-in: a version resolved to its stream with the resume point,
// the service errors that reopen setup, the next episode after a season's last, saved progress,
// and a version chosen in the title page's Versions panel remembered as the pick, then forgotten.
// mpv can't start here, so a session is read as soon as it turns to Playing.
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Local;
using Gardanor.Play;
using Gardanor.Screens;

using static Gardanor.Tests.Waiting;

namespace Gardanor.Tests.Play;

public class PlayControllerTests
{
    private static readonly PlayTarget Movie = new(MediaCategory.Movies, 1001, "The Lantern Keeper", ResumeAt: 1234);

    /// <summary>A fresh user with TorBox linked and a source add-on set, and a controller for them.</summary>
    private static async Task<(PlayController Controller, AccountModel Account, SetupModel Setup)> SignedInAsync()
    {
        await TestUser.SignInAsync();
        var account = new AccountModel(Graph.Api);
        await account.LinkAsync(DebridService.Torbox, "a-working-key-of-thirty-characters");
        await account.SetSourceAsync((await Graph.Api.GetRecommendedSource()).Url);
        var setup = new SetupModel(Graph.Api, account);
        return (new PlayController(Graph.Api, account, Graph.Toasts, setup, new LocalFiles(Graph.Api, account, Graph.Toasts)), account, setup);
    }

    [Fact]
    public async Task Play_resolves_the_best_version_to_its_stream_and_keeps_the_resume_point()
    {
        var (controller, _, _) = await SignedInAsync();
        var ranked = (await SourceLookup.LoadAsync(Movie.SourceTarget, Graph.Api)).Sources;

        controller.Play(Movie, ranked, directPlay: false);

        await Until(() => controller.Current?.Phase is PlayController.Phase.Playing);
        var playing = (PlayController.Phase.Playing)controller.Current!.Phase;
        Assert.StartsWith(StandInServer.Url.ToString(), playing.Url);
        Assert.Equal(ranked[0].InfoHash, playing.SourceId);
        Assert.Equal(1234, controller.Current.Target.ResumeAt);
    }

    [Fact]
    public async Task A_version_chosen_in_the_panel_leads_the_next_load_until_the_pick_is_forgotten()
    {
        var (controller, _, _) = await SignedInAsync();
        UiContext.Install();
        var detail = new DetailModel(new TitleRef(Movie.Category, Movie.TmdbId, Movie.Title), Graph.Api);
        await detail.LoadAsync();
        await Until(() => detail.Main is { Loading: false, List: not null });
        var ranked = detail.Main.List!.Sources;
        var chosen = ranked[^1];

        // The panel's row plays its version and hands AfterPickChange over as onPick.
        controller.Play(Movie, ranked, chosen, onPick: detail.AfterPickChange);
        await Until(() => !detail.Main.Loading && detail.Main.Best?.InfoHash == chosen.InfoHash);
        Assert.Equal("Your pick", Versions.BestLabel(detail.Main.Best!, detail.Main.List!.Pick));
        Assert.Equal(chosen.InfoHash, detail.Main.List.Pick?.InfoHash);

        detail.ForgetPick();
        await Until(() => !detail.Main.Loading && detail.Main.List!.Pick is null);
        Assert.Equal(ranked.Select(s => s.InfoHash), detail.Main.List!.Sources.Select(s => s.InfoHash));
        Assert.DoesNotContain(detail.Main.List.Sources, s => s.IsPick);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_service_link_that_no_longer_works_sends_the_user_to_setup(bool relink)
    {
        var (controller, account, setup) = await SignedInAsync();
        if (relink)
        {
            // TorBox's paid time ran out: the backend asks for the service to be reconnected.
            var linked = GardanorStandIn.Account.Store[Graph.Auth.UserId].Accounts;
            linked["torbox"] = linked["torbox"] with { Ends = DateTimeOffset.UtcNow.AddDays(-1) };
        }
        else
        {
            // Unlinked elsewhere: this device still believes it is linked.
            await Graph.Api.UnlinkDebridAccount(DebridService.Torbox);
        }
        var ranked = (await SourceLookup.LoadAsync(Movie.SourceTarget, Graph.Api)).Sources;

        controller.Play(Movie, ranked, directPlay: false);

        await Until(() => setup.IsOpen);
        Assert.Null(controller.Current);
        if (relink)
        {
            Assert.Equal(new SetupModel.Step.Reconnect(DebridService.Torbox), setup.Current);
            Assert.Contains(DebridService.Torbox, account.RelinkNeeded);
        }
        else
        {
            Assert.IsType<SetupModel.Step.Choose>(setup.Current);
        }
    }

    [Fact]
    public async Task The_next_episode_after_a_season_last_is_the_next_season_first()
    {
        var (controller, _, _) = await SignedInAsync();
        controller.Current = new PlayController.Session(new PlayTarget(MediaCategory.Shows, 2002, "Cold Ledger", 1, 2), DebridService.Torbox,
            new PlayController.Phase.Preparing(PlayController.Step.Search, null, null, false, null));

        controller.PrepareNext();

        await Until(() => controller.Next is { Ranked.Count: > 0 });
        Assert.Equal((2, 1), (controller.Next!.Target.Season, controller.Next.Target.Episode));
    }

    [Fact]
    public async Task Progress_is_saved_in_whole_seconds()
    {
        var (controller, _, _) = await SignedInAsync();
        controller.Current = new PlayController.Session(Movie, DebridService.Torbox,
            new PlayController.Phase.Preparing(PlayController.Step.Search, null, null, false, null));

        controller.SaveProgress(125.7, 3600);

        // The save is not awaited by the controller, so the stand-in is asked until it has it.
        var saved = new List<WatchProgress>();
        await Until(async () => (saved = await Graph.Api.ListProgress(MediaCategory.Movies, 1001)).Count > 0);
        Assert.Equal(125, Assert.Single(saved).PositionSeconds);
    }

    [Fact]
    public async Task Your_own_copy_in_a_computer_folder_plays_before_any_version_is_looked_up()
    {
        await TestUser.SignInAsync();
        var account = new AccountModel(Graph.Api);
        var files = new LocalFiles(Graph.Api, account, Graph.Toasts);
        var root = Directory.CreateTempSubdirectory("gardanor-own-").FullName;
        File.WriteAllText(Path.Combine(root, "The Lantern Keeper (2024).mkv"), "video");
        await files.AddFolderAsync(root);
        var controller = new PlayController(Graph.Api, account, Graph.Toasts, new SetupModel(Graph.Api, account), files);

        // No service is linked and no version is given: only the file can play. The session
        // starts, then mpv (Windows only) can't.
        Assert.Throws<PlatformNotSupportedException>(() => controller.Play(Movie, []));

        var playing = Assert.IsType<PlayController.Phase.Playing>(controller.Current!.Phase);
        Assert.Equal(Path.Combine(root, "The Lantern Keeper (2024).mkv"), playing.Url);
    }
}
