/*
 * 18+ through AdultModel as AdultSheet and AdultView drive it, against the stand-in: the switch and
 * the saved lists, the source, the sources rounds, favourite and watch later with their rollback,
 * progress, and browsing home, scenes, performers and studios as AdultView asks for them.
 */
using Gardanor.Adult;
using Gardanor.Api;

using static Gardanor.Tests.Waiting;

namespace Gardanor.Tests.Adult;

public class AdultModelTests
{
    /// <summary>A fresh user with 18+ turned on, as the sheet's Show 18+ does.</summary>
    private static async Task<AdultModel> SwitchedOnAsync()
    {
        await TestUser.SignInAsync();
        var model = new AdultModel(Graph.Api, Graph.Toasts);
        Assert.True(await model.UpdateAsync(enabled: true));
        return model;
    }

    private static async Task<AdultScene> SceneAsync() => (await Graph.Api.ListAdultScenes()).Results[0];

    private static async Task<string> RecommendedAsync() => (await Graph.Api.GetRecommendedAdultSource()).Url;

    [Fact]
    public async Task TurningOffEmptiesTheSavedLists()
    {
        var model = await SwitchedOnAsync();
        Assert.True(model.On);
        await model.ToggleAsync(await SceneAsync(), favorite: true);
        await model.RefreshAsync();
        Assert.Single(model.Saved.Favorites);

        Assert.True(await model.UpdateAsync(enabled: false));
        Assert.False(model.On);
        Assert.Empty(model.Saved.Favorites);
        // The account forgot them too: on again, nothing is saved.
        Assert.True(await model.UpdateAsync(enabled: true));
        Assert.Empty(model.Saved.Favorites);
    }

    [Fact]
    public async Task SourceIsSetKeptOnABadLinkAndRemoved()
    {
        // A refusal shows a toast, whose timer continues on the caller's context as on the UI thread.
        UiContext.Install();
        var model = await SwitchedOnAsync();
        var url = await RecommendedAsync();
        Assert.True(await model.UpdateAsync(sourceUrl: url));
        Assert.Equal(url, model.Settings!.SourceUrl);

        Assert.False(await model.UpdateAsync(sourceUrl: "not a link"));
        Assert.Equal(url, model.Settings!.SourceUrl);

        Assert.True(await model.UpdateAsync(removeSource: true));
        Assert.Null(model.Settings!.SourceUrl);
        Assert.True(model.On);
    }

    [Fact]
    public async Task SourcesRoundsRunUntilDone()
    {
        var model = await SwitchedOnAsync();
        var scene = await SceneAsync();
        Assert.Equal(AdultSourcesStatus.NoSource, (await model.LoadSourcesAsync(scene.Id)).Status);

        await model.UpdateAsync(sourceUrl: await RecommendedAsync());
        var found = await model.LoadSourcesAsync(scene.Id);
        Assert.Equal(AdultSourcesStatus.Done, found.Status);
        Assert.NotEmpty(found.Sources);
        Assert.All(found.Sources, source => Assert.Matches("^[0-9a-f]{40}$", source.InfoHash));

        // An add-on that does not answer ends the rounds as failed.
        await model.UpdateAsync(sourceUrl: new Uri(StandInServer.Url, "no-such-addon/manifest.json").ToString());
        Assert.Equal(AdultSourcesStatus.SourceFailed, (await model.LoadSourcesAsync(scene.Id)).Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ToggleSavesAndRollsBackWhenRefused(bool favorite)
    {
        // A refusal shows a toast, whose timer continues on the caller's context as on the UI thread.
        UiContext.Install();
        var model = await SwitchedOnAsync();
        var scene = await SceneAsync();
        bool Saved(string id) => favorite ? model.IsFavorite(id) : model.IsSavedForLater(id);

        await model.ToggleAsync(scene, favorite);
        await model.RefreshAsync();
        Assert.True(Saved(scene.Id));

        // A scene no catalogue knows is refused, and the lists go back to how they were.
        var unknown = scene with { Id = "sc-unknown" };
        await model.ToggleAsync(unknown, favorite);
        Assert.False(Saved(unknown.Id));
        Assert.True(Saved(scene.Id));

        await model.ToggleAsync(scene, favorite);
        await model.RefreshAsync();
        Assert.False(Saved(scene.Id));
    }

    [Fact]
    public async Task ProgressIsSavedAndAFinishedSceneLeavesContinueWatching()
    {
        var model = await SwitchedOnAsync();
        var scene = await SceneAsync();

        // SaveProgress is fire-and-forget, as the player calls it.
        model.SaveProgress(scene, 125.7, 1860);
        await Until(() => model.ResumeAt(scene.Id) == 125);
        await model.RefreshAsync();
        Assert.Equal(125, model.ResumeAt(scene.Id));

        model.SaveProgress(scene, 1800, 1860);
        await Until(() => model.ResumeAt(scene.Id) is null);
        await model.RefreshAsync();
        Assert.Null(model.ResumeAt(scene.Id));
    }

    [Fact]
    public async Task BrowsingHomeThenAPerformersAndAStudiosScenesThenAScene()
    {
        await SwitchedOnAsync();
        var home = await Graph.Api.GetAdultHome();
        var performer = home.Performers[0];
        var studio = home.Studios[0];

        var byPerformer = (await Graph.Api.ListAdultScenes(null, performer.ID)).Results;
        Assert.InRange(byPerformer.Count, 1, home.Scenes.Count - 1);
        Assert.All(byPerformer, s => Assert.Contains(performer.FullName, s.Performers));
        var byStudio = (await Graph.Api.ListAdultScenes(null, null, studio.Id)).Results;
        Assert.InRange(byStudio.Count, 1, home.Scenes.Count - 1);
        Assert.All(byStudio, s => Assert.Equal(studio.Id, s.Studio.Id));

        var scene = await Graph.Api.GetAdultScene(byStudio[0].Id);
        Assert.Equal((byStudio[0].Title, studio.Name), (scene.Title, scene.Studio.Name));
        Assert.Equal(byStudio[0].Performers, scene.Cast.Select(p => p.FullName));
    }
}
