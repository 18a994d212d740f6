// Linking streaming services, their order, the quality ceiling and the source add-on, through
// SetupModel and AccountModel as SetupGuide, SourceChoice and the account menu drive them.
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Screens;

using static Gardanor.Tests.Waiting;

namespace Gardanor.Tests.Setup;

public class SetupTests
{
    const string Key = "key-0123456789abcdefghijklmnop";

    static async Task<(AccountModel Account, SetupModel Setup)> SignedInAsync()
    {
        await TestUser.SignInAsync();
        var account = new AccountModel(Graph.Api);
        await account.RefreshAsync();
        return (account, new SetupModel(Graph.Api, account));
    }

    /// <summary>What another device, or the next launch, reads back from the backend.</summary>
    static async Task<AccountModel> ReadBackAsync()
    {
        var fresh = new AccountModel(Graph.Api);
        await fresh.RefreshAsync();
        return fresh;
    }

    [Fact]
    public async Task APastedKeyLinksTheService()
    {
        var (account, setup) = await SignedInAsync();
        Assert.True(account.NeedsSetup);
        await account.SetSourceAsync("https://addon.example/manifest.json");
        // Opened by Play: once linked, Success shows and playback resumes by itself.
        var resumed = false;
        setup.Open(new SetupModel.Step.Key(DebridService.Premiumize), "A film", () => resumed = true);
        setup.Connect(DebridService.Premiumize, "  " + Key + "\n");
        await Until(() => setup.Current is SetupModel.Step.Success);
        Assert.Equal(DebridService.Premiumize, account.ActiveService);
        Assert.False(account.NeedsSetup);
        await Until(() => resumed);
        Assert.False(setup.IsOpen);
    }

    [Theory]
    [InlineData("too-short", "Paste the whole key. It is usually 30 or more characters.")]
    [InlineData("not/a/key/0123456789abcdef", "Premiumize didn't accept that key. Copy it again from your account page, with nothing before or after it.")]
    public async Task ARefusedKeySaysWhy(string key, string message)
    {
        var (account, setup) = await SignedInAsync();
        setup.Open(new SetupModel.Step.Key(DebridService.Premiumize));
        setup.Connect(DebridService.Premiumize, key);
        await Until(() => setup.Error != null && !setup.Busy);
        Assert.Equal(message, setup.Error);
        Assert.IsType<SetupModel.Step.Key>(setup.Current);
        Assert.True(account.NeedsSetup);
    }

    [Fact]
    public async Task ADeviceCodeIsPolledUntilLinked()
    {
        var (account, setup) = await SignedInAsync();
        setup.Open(new SetupModel.Step.Code(DebridService.Realdebrid));
        await Until(() => setup.Device != null);
        // The person enters the code on the service's page, which the stand-in serves.
        using var http = new HttpClient();
        var page = new Uri(SetupModel.ApproveUrl(setup.Device));
        (await http.PostAsync(new Uri(page, "/device"), new FormUrlEncodedContent([new("code", setup.Device.UserCode)]))).EnsureSuccessStatusCode();
        await Until(() => setup.Current is SetupModel.Step.Success, 30);
        Assert.Equal([DebridService.Realdebrid], account.ServiceOrder);
        Assert.False(setup.CodeExpired);
    }

    [Fact]
    public async Task ReorderHoldsAfterARefreshAndUnlinkRemoves()
    {
        var (account, setup) = await SignedInAsync();
        await account.LinkAsync(DebridService.Premiumize, Key);
        await account.LinkAsync(DebridService.Alldebrid, Key);
        Assert.Equal([DebridService.Premiumize, DebridService.Alldebrid], account.ServiceOrder);

        setup.OpenFromMenu();
        Assert.IsType<SetupModel.Step.Manage>(setup.Current);
        setup.Move(DebridService.Alldebrid, -1);
        // The new order shows at once, then the backend's own answer replaces it.
        var shown = account.Me;
        Assert.Equal(DebridService.Alldebrid, account.ActiveService);
        await Until(() => !ReferenceEquals(account.Me, shown));
        Assert.Equal(DebridService.Alldebrid, account.ActiveService);
        Assert.Equal([DebridService.Alldebrid, DebridService.Premiumize], (await ReadBackAsync()).ServiceOrder);

        setup.Remove(DebridService.Alldebrid);
        await Until(() => account.ServiceOrder.Count == 1);
        setup.Remove(DebridService.Premiumize);
        // The last one gone, the sheet goes back to choosing a service.
        await Until(() => setup.Current is SetupModel.Step.Choose);
        Assert.True((await ReadBackAsync()).NeedsSetup);
    }

    [Fact]
    public async Task HighestQualityIsKept()
    {
        var (account, _) = await SignedInAsync();
        await account.SetMaxResolutionAsync(Resolution.R720p);
        Assert.Equal(Resolution.R720p, account.MaxResolution);
        Assert.Equal(Resolution.R720p, (await ReadBackAsync()).MaxResolution);

        // Play starts the best version: the 720p one, though the add-on also has 1080p.
        await account.SetSourceAsync(new Uri(StandInServer.Url, "addons/beta/manifest.json").ToString());
        var versions = await SourceLookup.LoadAsync(new SourceTarget(MediaCategory.Movies, 1001), Graph.Api);
        Assert.Equal([Resolution.R720p, Resolution.R1080p], versions.Sources.Select(s => s.Resolution));
    }

    [Fact]
    public async Task TheSourceAddonIsSetRemovedAndPutBackWhenRefused()
    {
        var (account, _) = await SignedInAsync();
        Assert.True(account.NeedsSource);
        const string recommended = "https://addon.example/manifest.json";
        await account.SetSourceAsync(recommended);
        Assert.Equal(recommended, (await ReadBackAsync()).SourcesAddonUrl);

        await Assert.ThrowsAsync<ApiException>(() => account.SetSourceAsync("not a link"));
        Assert.Equal(recommended, account.SourcesAddonUrl);
        // Play's versions come from the chosen add-on: that one can't be reached from here, so
        // only the fallback's are found; a stremio:// link to the stand-in's beta add-on gives beta's.
        var film = new SourceTarget(MediaCategory.Movies, 1001);
        Assert.Equal(["gamma"], (await SourceLookup.LoadAsync(film, Graph.Api)).Sources.Select(s => s.Provider).Distinct());
        await account.SetSourceAsync($"stremio://{StandInServer.Url.Authority}/addons/beta/manifest.json");
        Assert.Equal(["beta"], (await SourceLookup.LoadAsync(film, Graph.Api)).Sources.Select(s => s.Provider).Distinct());

        await account.SetSourceAsync(null);
        Assert.True(account.NeedsSource);
        Assert.Null((await ReadBackAsync()).SourcesAddonUrl);
    }

    [Theory]
    [InlineData(5, 5)]
    [InlineData(0.2, 1)]
    [InlineData(30, null)]
    public async Task APlanEndingSoonGivesTheHomeNotice(double hoursLeft, int? notice)
    {
        var (account, _) = await SignedInAsync();
        await account.LinkAsync(DebridService.Torbox, Key);
        // The stand-in's plan runs a month; the same plan nearer its end.
        var plan = Assert.Single(account.Plans);
        account.Plans = [plan with { EndsAt = DateTimeOffset.Now.AddHours(hoursLeft).ToString("o") }];
        Assert.Equal(notice, (account.Notice as AccountModel.PlanNotice.Ending)?.HoursLeft);
    }

    [Theory]
    [InlineData("gardanor://add-source?url=https%3A%2F%2Faddon.example%2Fmanifest.json", true)]
    [InlineData("gardanor://add-source?url=stremio://addon.example/manifest.json", true)]
    [InlineData("gardanor://add-source?url=http%3A%2F%2Faddon.example%2Fmanifest.json", false)]
    [InlineData("gardanor://add-source?url=https%3A%2F%2Fa.example%2F%20b", false)]
    public void AnAddSourceLinkCarriesOneAddonAddress(string link, bool good)
    {
        // As MainWindow.OpenLink reads it.
        var url = System.Web.HttpUtility.ParseQueryString(new Uri(link).Query)["url"]?.Trim();
        Assert.Equal(good, url != null && SourceAddon.IsLink(url));
    }
}
