/*
 * Maps each backend operation to exactly one Transport.CallAsync call. Each public method picks an
 * HTTP verb and a /v1 route, percent-escapes any id placed in the path, turns its optional
 * arguments into query key/value pairs, and passes an optional body and the caller's cancellation
 * token straight through. Enum arguments go through WireValues.Wire, and integers are formatted
 * with the invariant culture, so the text sent never depends on the machine's locale. The
 * Transport given to the constructor is the only shared state, and nothing is kept between calls.
 * Methods with no result use the non-generic CallAsync and return a plain Task.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Gardanor.Api;

/// <summary>
/// Gardanor backend client — one method per operation.
/// </summary>
public sealed class GardanorApi
{
    /// <summary>
    /// The single dependency every operation goes through. Only the constructor assigns it, and no
    /// method here replaces it, so all calls on one instance share the same Transport.
    /// </summary>
    private Transport _transport;

    /// <summary>
    /// Stores the transport as given, with no null check. A null transport only shows up later, as
    /// a NullReferenceException from the first operation that is called.
    /// </summary>
    public GardanorApi(Transport transport)
    {
        _transport = transport;
    }

    /// <summary>Everything the adult home screen needs in one round trip.</summary>
    public Task<AdultHome> GetAdultHome(CancellationToken cancel = default)
    {
        // Query() with no arguments yields an empty array rather than null, so even a
        // parameterless GET hands Transport a valid zero-length pair list. The body is null
        // because a GET carries none.
        return _transport.CallAsync<AdultHome>("GET", "/v1/adult/home", Query(), null, cancel);
    }

    /// <summary>List performers. Without a query: grouped popular alphabet sections; with a query: a flat ranked match list.</summary>
    /// <remarks>Query: q, page.</remarks>
    public Task<AdultPerformerPage> ListAdultPerformers(string q = null, int? page = null, CancellationToken cancel = default)
    {
        // Both pairs are always present, in this order. An omitted q or page becomes a pair with a
        // null value rather than a missing pair. page 2 is always written as "2", whatever the
        // current culture.
        return _transport.CallAsync<AdultPerformerPage>("GET", "/v1/adult/performers", Query(
            ("q", q),
            ("page", page?.ToString(CultureInfo.InvariantCulture))
        ), null, cancel);
    }

    /// <summary>A performer's page: bio, portraits, and their scenes (InternetDB backfilled when the catalog is sparse). 404 for unknown performers.</summary>
    public Task<AdultPerformer> GetAdultPerformer(string id, CancellationToken cancel = default)
    {
        // EscapeDataString percent-encodes reserved characters, so an id like "a/b?c" becomes
        // "a%2Fb%3Fc" and stays one path segment. A null id makes EscapeDataString throw
        // ArgumentNullException right here, synchronously and before any request, because the
        // method is not async.
        return _transport.CallAsync<AdultPerformer>("GET", "/v1/adult/performers/" + Uri.EscapeDataString(id), Query(), null, cancel);
    }

    /// <summary>The caller's saved adult scenes ("carry it with you", capped at 200), newest/most-recent first.</summary>
    public Task<AdultSaved> GetAdultSaved(CancellationToken cancel = default)
    {
        // Neither the path nor the query names a user. Which caller's scenes come back depends
        // only on what Transport sends with the request.
        return _transport.CallAsync<AdultSaved>("GET", "/v1/adult/saved", Query(), null, cancel);
    }

    /// <summary>Save or update the caller's frozen copy of a scene (upsert — the client pushes what it has, the de-duped catalog frame). 404 for a scene no catalog knows.</summary>
    /// <remarks>Body: AdultSavedUpdate.</remarks>
    public Task<AdultSavedScene> SaveAdultScene(AdultSavedUpdate body, string id, CancellationToken cancel = default)
    {
        // The body parameter comes before id even though id appears first in the route. Being a
        // PUT keyed by the scene id, repeating the call with the same id targets the same saved
        // entry.
        return _transport.CallAsync<AdultSavedScene>("PUT", "/v1/adult/saved/" + Uri.EscapeDataString(id), Query(), body, cancel);
    }

    /// <summary>List scenes (flat list, browse order). q narrows by title; performerId/studioId narrow by one cast member / studio (catalog ids).</summary>
    /// <remarks>Query: q, performerId, studioId, page.</remarks>
    public Task<AdultScenePage> ListAdultScenes(string q = null, string performerId = null, string studioId = null, int? page = null, CancellationToken cancel = default)
    {
        // Four independent filters, each sent as its own pair; any combination may be null.
        // performerId and studioId travel as query values, so they are not passed through
        // EscapeDataString the way path ids are.
        return _transport.CallAsync<AdultScenePage>("GET", "/v1/adult/scenes", Query(
            ("q", q),
            ("performerId", performerId),
            ("studioId", studioId),
            ("page", page?.ToString(CultureInfo.InvariantCulture))
        ), null, cancel);
    }

    /// <summary>A scene page payload: everything the catalog knows (tags, performers, studio, cover, description). 404 for a scene no catalog knows.</summary>
    public Task<AdultSceneDetail> GetAdultScene(string id, CancellationToken cancel = default)
    {
        return _transport.CallAsync<AdultSceneDetail>("GET", "/v1/adult/scenes/" + Uri.EscapeDataString(id), Query(), null, cancel);
    }

    /// <remarks>Body: AdultSourcesBody.</remarks>
    public Task<AdultSources> FindAdultSources(AdultSourcesBody body, string id, CancellationToken cancel = default)
    {
        // Uses POST so the AdultSourcesBody can travel as a body. The scene id still goes into the
        // path, escaped, followed by the fixed /sources segment.
        return _transport.CallAsync<AdultSources>("POST", "/v1/adult/scenes/" + Uri.EscapeDataString(id) + "/sources", Query(), body, cancel);
    }

    /// <summary>Parental settings (ungatable — this is how the lock is set): a 4-digit PIN, the $$$ count, and the studio avoid list.</summary>
    public Task<AdultSettings> GetAdultSettings(CancellationToken cancel = default)
    {
        // Returns the same AdultSettings type that UpdateAdultSettings answers with. A settings
        // screen can load from here and later replace its copy with the PATCH result.
        return _transport.CallAsync<AdultSettings>("GET", "/v1/adult/settings", Query(), null, cancel);
    }

    /// <summary>Partial update; send pin: null to clear the PIN. Validation errors are 400 with a human message (e.g. "avoidStudioIds: unknown studio id (refresh the studio list)").</summary>
    /// <remarks>Body: AdultSettingsUpdate.</remarks>
    public Task<AdultSettings> UpdateAdultSettings(AdultSettingsUpdate body, CancellationToken cancel = default)
    {
        // PATCH on the same route GetAdultSettings reads. It answers with AdultSettings rather
        // than echoing the update body, so the caller should take the server's result as the new
        // state.
        return _transport.CallAsync<AdultSettings>("PATCH", "/v1/adult/settings", Query(), body, cancel);
    }

    /// <summary>The site-wide recommended source settings the Settings button edits.</summary>
    public Task<RecommendedSource> GetRecommendedAdultSource(CancellationToken cancel = default)
    {
        // Uses the same RecommendedSource type as GetRecommendedSource but reads the adult route,
        // so the two settings are fetched and held separately.
        return _transport.CallAsync<RecommendedSource>("GET", "/v1/adult/sources/recommended", Query(), null, cancel);
    }

    /// <summary>List studios. Without a query: grouped popular alphabet sections; with a query: a flat ranked match list.</summary>
    /// <remarks>Query: q, page.</remarks>
    public Task<AdultStudioPage> ListAdultStudios(string q = null, int? page = null, CancellationToken cancel = default)
    {
        // Same query shape as ListAdultPerformers. A null q yields a null-valued pair; the
        // grouped-versus-flat switch depends only on what the server receives for q.
        return _transport.CallAsync<AdultStudioPage>("GET", "/v1/adult/studios", Query(
            ("q", q),
            ("page", page?.ToString(CultureInfo.InvariantCulture))
        ), null, cancel);
    }

    /// <summary>A studio's page: scenes (InternetDB backfilled when the catalog is sparse). 404 for unknown studios.</summary>
    public Task<AdultStudio> GetAdultStudio(string id, CancellationToken cancel = default)
    {
        // Same escaping rule as GetAdultPerformer: the studio id is always a single
        // percent-encoded path segment.
        return _transport.CallAsync<AdultStudio>("GET", "/v1/adult/studios/" + Uri.EscapeDataString(id), Query(), null, cancel);
    }

    /// <summary>Begin a device-code sign-in for a TV.</summary>
    public Task<DeviceAuth> StartTvSignIn(CancellationToken cancel = default)
    {
        // A POST with neither query pairs nor a body. Nothing here retains the returned DeviceAuth,
        // so the caller has to keep it for the PollTvSignIn calls that follow.
        return _transport.CallAsync<DeviceAuth>("POST", "/v1/auth/tv", Query(), null, cancel);
    }

    /// <summary>Link the user's Gardanor account to the private TV sign-in they just authorized on their phone. The bearer token must be that account's session; after this, the TV's polls return its API key automatically (and the link is remembered, so later restarts just work).</summary>
    /// <remarks>Body: ApproveTvSignInBody.</remarks>
    public Task<ApproveTvSignInResponse> ApproveTvSignIn(ApproveTvSignInBody body, CancellationToken cancel = default)
    {
        // The ApproveTvSignInBody is passed through unchanged. Unlike the two TV-side calls, this
        // one is meant to go out under the signed-in account's session, so it needs a Transport
        // carrying that session.
        return _transport.CallAsync<ApproveTvSignInResponse>("POST", "/v1/auth/tv/approve", Query(), body, cancel);
    }

    /// <summary>Check a device-code sign-in. Unauthenticated, no account exists yet, the token is the proof of the TV's earlier call.</summary>
    /// <remarks>Body: PollTvSignInBody.</remarks>
    public Task<TvSignInPoll> PollTvSignIn(PollTvSignInBody body, CancellationToken cancel = default)
    {
        // Each poll is one independent POST with no timer or retry. The caller owns the polling
        // loop, its pacing, and stopping once the returned TvSignInPoll shows the sign-in has
        // ended.
        return _transport.CallAsync<TvSignInPoll>("POST", "/v1/auth/tv/poll", Query(), body, cancel);
    }

    /// <summary>Filter + paginate across movie and/or tv. Discover-style filters (year range, genres, min rating) find popular obscure titles; length/language are IMDb-side (cast+crew credits, IMDb languages); sort is in-memory over the filtered set. 422 when IMDb data is needed and unavailable.</summary>
    /// <remarks>Query: type, q, yearFrom, yearTo, genres, minRating, length, language, sort, page.</remarks>
    public Task<BrowsePage> BrowseCatalog(BrowseType? type = null, string q = null, int? yearFrom = null, int? yearTo = null, string genres = null, int? minRating = null, BrowseLength? length = null, string language = null, BrowseSort? sort = null, int? page = null, CancellationToken cancel = default)
    {
        // Each nullable enum is tested before WireValues.Wire is called on .Value, because .Value
        // on a null BrowseType? would throw InvalidOperationException. Example: type null,
        // yearFrom 1990, page 3 gives ("type", null), ("yearFrom", "1990"), ("page", "3"), with
        // nulls for the rest — always ten pairs in this fixed order. genres is one string, so any
        // separator between genres is built by the caller.
        return _transport.CallAsync<BrowsePage>("GET", "/v1/browse", Query(
            ("type", type is null ? null : WireValues.Wire(type.Value)),
            ("q", q),
            ("yearFrom", yearFrom?.ToString(CultureInfo.InvariantCulture)),
            ("yearTo", yearTo?.ToString(CultureInfo.InvariantCulture)),
            ("genres", genres),
            ("minRating", minRating?.ToString(CultureInfo.InvariantCulture)),
            ("length", length is null ? null : WireValues.Wire(length.Value)),
            ("language", language),
            ("sort", sort is null ? null : WireValues.Wire(sort.Value)),
            ("page", page?.ToString(CultureInfo.InvariantCulture))
        ), null, cancel);
    }

    /// <summary>Lightweight TMDB discovery over a catalog category.</summary>
    /// <remarks>Query: page.</remarks>
    public Task<MediaPage> DiscoverCatalog(MediaCategory category, int? page = null, CancellationToken cancel = default)
    {
        // The category is first turned into its wire string, then escaped as a path segment. The
        // route is /v1/catalog/ followed by whatever WireValues.Wire returns for that category.
        return _transport.CallAsync<MediaPage>("GET", "/v1/catalog/" + Uri.EscapeDataString(WireValues.Wire(category)), Query(
            ("page", page?.ToString(CultureInfo.InvariantCulture))
        ), null, cancel);
    }

    /// <summary>Lightweight TMDB title search within a catalog category.</summary>
    /// <remarks>Query: q, page.</remarks>
    public Task<MediaPage> SearchCatalog(MediaCategory category, string q, int? page = null, CancellationToken cancel = default)
    {
        // Same category segment as DiscoverCatalog, with /search appended. q is not optional in
        // the signature, but a null q still becomes a null-valued pair rather than an error here.
        return _transport.CallAsync<MediaPage>("GET", "/v1/catalog/" + Uri.EscapeDataString(WireValues.Wire(category)) + "/search", Query(
            ("q", q),
            ("page", page?.ToString(CultureInfo.InvariantCulture))
        ), null, cancel);
    }
    /// <summary>
    /// Fetches the ClientRelease for one platform; the platform enum becomes a single escaped path
    /// segment.
    /// </summary>
    public Task<ClientRelease> GetClientRelease(ClientPlatform platform, CancellationToken cancel = default)
    {
        return _transport.CallAsync<ClientRelease>("GET", "/v1/clients/" + Uri.EscapeDataString(WireValues.Wire(platform)), Query(), null, cancel);
    }

    /// <summary>Add a magnet as a collection title. 201 + item (grouped by tmdbId).</summary>
    /// <remarks>Body: AddCollectionMagnetBody.</remarks>
    public Task<CollectionItem> AddCollectionMagnet(AddCollectionMagnetBody body, CancellationToken cancel = default)
    {
        // A POST to the collection root with the magnet in AddCollectionMagnetBody. The created
        // CollectionItem comes back, so the caller can insert it without listing again.
        return _transport.CallAsync<CollectionItem>("POST", "/v1/collection", Query(), body, cancel);
    }

    /// <summary>Collection titles grouped by TMDB title, each with its alternate cached versions under matches (single-torrent titles stay one-version groups). Each title carries its link state plus supplied or saved adult classification.</summary>
    public Task<List<CollectionItem>> ListCollection(CancellationToken cancel = default)
    {
        // Deserializes straight into a List of CollectionItem. There is no page parameter, so the
        // whole collection arrives in one response.
        return _transport.CallAsync<List<CollectionItem>>("GET", "/v1/collection", Query(), null, cancel);
    }

    /// <summary>The collection title itself goes either way; torrents that some other title also shares stay unless deleteRemote=true.</summary>
    public Task DeleteCollectionItem(string id, string deleteRemote = null, CancellationToken cancel = default)
    {
        // deleteRemote is a string sent as-is as a query value, so the caller supplies the literal
        // text, such as "true". Leaving it null sends a null-valued pair.
        return _transport.CallAsync("DELETE", "/v1/collection/" + Uri.EscapeDataString(id), Query(("deleteRemote", deleteRemote)), null, cancel);
    }

    /// <remarks>Body: RenameCollectionItemBody.</remarks>
    public Task<CollectionItem> RenameCollectionItem(RenameCollectionItemBody body, string id, CancellationToken cancel = default)
    {
        // PATCH on the item route with the rename body, returning the updated CollectionItem. As
        // in the other body-taking methods here, body comes before id in the parameter list.
        return _transport.CallAsync<CollectionItem>("PATCH", "/v1/collection/" + Uri.EscapeDataString(id), Query(), body, cancel);
    }

    /// <summary>
    /// Lists the files behind one collection title: the escaped id followed by the fixed /files
    /// segment.
    /// </summary>
    public Task<CollectionFiles> ListCollectionFiles(string id, CancellationToken cancel = default)
    {
        return _transport.CallAsync<CollectionFiles>("GET", "/v1/collection/" + Uri.EscapeDataString(id) + "/files", Query(), null, cancel);
    }

    /// <remarks>Body: LocalMatchTarget.</remarks>
    public Task<CollectionItem> SetCollectionFileMatch(LocalMatchTarget body, string id, string fileId, CancellationToken cancel = default)
    {
        // Both ids are escaped separately before interpolation, so a fileId containing "/" cannot
        // turn into extra segments. SetLocalFileMatch uses the same LocalMatchTarget body type for
        // standalone local files.
        return _transport.CallAsync<CollectionItem>("PUT", $"/v1/collection/{Uri.EscapeDataString(id)}/files/{Uri.EscapeDataString(fileId)}/match", Query(), body, cancel);
    }

    /// <remarks>Body: PlayCollectionItemBody.</remarks>
    public Task<PlaybackState> PlayCollectionItem(PlayCollectionItemBody body, string id, CancellationToken cancel = default)
    {
        // Returns PlaybackState, the same type as GetPlaybackStatus and ResolvePlayback, so a
        // player can handle the results of all three routes alike.
        return _transport.CallAsync<PlaybackState>("POST", "/v1/collection/" + Uri.EscapeDataString(id) + "/play", Query(), body, cancel);
    }

    /// <summary>Re-check the cached file list — call when the user says the collection title is stale.</summary>
    /// <remarks>Body: RefreshCollectionItemBody.</remarks>
    public Task<CollectionItem> RefreshCollectionItem(RefreshCollectionItemBody body, string id, CancellationToken cancel = default)
    {
        // Returns the re-checked CollectionItem; the caller replaces its cached copy with this
        // result.
        return _transport.CallAsync<CollectionItem>("POST", "/v1/collection/" + Uri.EscapeDataString(id) + "/refresh", Query(), body, cancel);
    }

    /// <remarks>Body: RemoteReport.</remarks>
    public Task<CollectionItem> ReportCollectionItem(RemoteReport body, string id, CancellationToken cancel = default)
    {
        // A PUT on the item's /remote sub-route with the RemoteReport as body; the CollectionItem
        // that comes back reflects the report.
        return _transport.CallAsync<CollectionItem>("PUT", "/v1/collection/" + Uri.EscapeDataString(id) + "/remote", Query(), body, cancel);
    }

    /// <summary>
    /// Syncs the collection for one debrid service, named by its wire value in the path. There is
    /// no body, and the SyncResult is the only report of the outcome.
    /// </summary>
    public Task<SyncResult> SyncCollection(DebridService service, CancellationToken cancel = default)
    {
        return _transport.CallAsync<SyncResult>("POST", "/v1/collection/sync/" + Uri.EscapeDataString(WireValues.Wire(service)), Query(), null, cancel);
    }

    public Task<CollectionItem> UploadCollectionTorrent(CancellationToken cancel = default)
    {
        return _transport.CallAsync<CollectionItem>("POST", "/v1/collection/torrent", Query(), null, cancel);
    }

    /// <summary>
    /// Returns every linked account in one list. LinkDebridAccount and UnlinkDebridAccount address
    /// an account by service rather than by an id from this list.
    /// </summary>
    public Task<List<DebridAccount>> ListDebridAccounts(CancellationToken cancel = default)
    {
        return _transport.CallAsync<List<DebridAccount>>("GET", "/v1/debrid-accounts", Query(), null, cancel);
    }

    /// <summary>Connect a service by token. 502 when the service rejects it (the user gets the provider's own message).</summary>
    /// <remarks>Body: LinkDebridAccountBody.</remarks>
    public Task<DebridAccount> LinkDebridAccount(LinkDebridAccountBody body, DebridService service, CancellationToken cancel = default)
    {
        // A PUT keyed only by service, so this route holds at most one account per service.
        // Linking the same service again targets the same path.
        return _transport.CallAsync<DebridAccount>("PUT", "/v1/debrid-accounts/" + Uri.EscapeDataString(WireValues.Wire(service)), Query(), body, cancel);
    }

    /// <summary>Removes that provider's account row and sweeps that provider's rebindable collection titles, including versions where only this provider was cached; the local-file agent cannot be unlinked or swept.</summary>
    public Task UnlinkDebridAccount(DebridService service, CancellationToken cancel = default)
    {
        // A DELETE on the same service-keyed path that LinkDebridAccount writes. Nothing is
        // returned, so success is only the task completing.
        return _transport.CallAsync("DELETE", "/v1/debrid-accounts/" + Uri.EscapeDataString(WireValues.Wire(service)), Query(), null, cancel);
    }

    /// <summary>The account's stored token, for the clients' "highest res" lane: streams resolve on the device's own IP.</summary>
    public Task<DeviceToken> GetDebridToken(DebridService service, CancellationToken cancel = default)
    {
        // Reads the /token sub-route for one service. The DeviceToken result holds a credential,
        // so it should be kept out of logs and UI text.
        return _transport.CallAsync<DeviceToken>("GET", "/v1/debrid-accounts/" + Uri.EscapeDataString(WireValues.Wire(service)) + "/token", Query(), null, cancel);
    }

    public Task<List<DebridPlan>> ListDebridPlans(CancellationToken cancel = default)
    {
        // Plans come from the fixed /plans segment under the debrid-accounts route, with no
        // service in the path.
        return _transport.CallAsync<List<DebridPlan>>("GET", "/v1/debrid-accounts/plans", Query(), null, cancel);
    }

    /// <summary>Hand the client everything it needs to run Real-Debrid's own device flow locally — from the user's IP, which is what the provider trusts.</summary>
    public Task<DeviceAuth> StartRealDebridDeviceAuth(CancellationToken cancel = default)
    {
        // Call this first, then PollRealDebridDeviceAuth repeatedly. No state is kept here between
        // the two, so the caller holds the DeviceAuth result.
        return _transport.CallAsync<DeviceAuth>("POST", "/v1/debrid-accounts/realdebrid/device", Query(), null, cancel);
    }

    /// <summary>Poll the device flow (every interval seconds). complete carries the client id + secret for the client to call the provider directly on every later use; deny/error end with a reason to show the user.</summary>
    /// <remarks>Body: PollRealDebridDeviceAuthBody.</remarks>
    public Task<DeviceAuthPoll> PollRealDebridDeviceAuth(PollRealDebridDeviceAuthBody body, CancellationToken cancel = default)
    {
        // One POST per poll; nothing here loops or waits. Pacing by the interval and stopping on
        // complete, deny or error are the caller's job.
        return _transport.CallAsync<DeviceAuthPoll>("POST", "/v1/debrid-accounts/realdebrid/device/poll", Query(), body, cancel);
    }

    /// <summary>Hand the client the public TorBox OAuth2 device flow parameters.</summary>
    public Task<DeviceAuth> StartTorBoxDeviceAuth(CancellationToken cancel = default)
    {
        // TorBox counterpart of StartRealDebridDeviceAuth. It returns the same DeviceAuth type, so
        // one device-flow screen can drive either provider.
        return _transport.CallAsync<DeviceAuth>("POST", "/v1/debrid-accounts/torbox/device", Query(), null, cancel);
    }

    /// <summary>Poll TorBox's OAuth2 device flow.</summary>
    /// <remarks>Body: PollTorBoxDeviceAuthBody.</remarks>
    public Task<DeviceAuthPoll> PollTorBoxDeviceAuth(PollTorBoxDeviceAuthBody body, CancellationToken cancel = default)
    {
        // Same pattern as PollRealDebridDeviceAuth: one POST per poll, with a provider-specific
        // body type but the shared DeviceAuthPoll result.
        return _transport.CallAsync<DeviceAuthPoll>("POST", "/v1/debrid-accounts/torbox/device/poll", Query(), body, cancel);
    }

    /// <remarks>Body: AddFavoriteBody.</remarks>
    public Task AddFavorite(AddFavoriteBody body, CancellationToken cancel = default)
    {
        // No response body is expected, so the non-generic CallAsync is used and task completion
        // is the only success signal.
        return _transport.CallAsync("PUT", "/v1/favorites", Query(), body, cancel);
    }

    public Task RemoveFavorite(MediaCategory category, int tmdbId, CancellationToken cancel = default)
    {
        // Removal is addressed by category and tmdbId as query pairs, not in the path. tmdbId 42
        // goes out as "42".
        return _transport.CallAsync("DELETE", "/v1/favorites", Query(("category", WireValues.Wire(category)), ("tmdbId", tmdbId.ToString(CultureInfo.InvariantCulture))), null, cancel);
    }
    public Task MarkFavoritesSeen(CancellationToken cancel = default)
    {
        // Takes no title, category or id, so the call is not scoped to a single favorite.
        return _transport.CallAsync("PUT", "/v1/favorites/seen", Query(), null, cancel);
    }
    public Task<HealthResponse> Health(CancellationToken cancel = default)
    {
        // A plain GET with no arguments, going through the same Transport as every other
        // operation.
        return _transport.CallAsync<HealthResponse>("GET", "/v1/health", Query(), null, cancel);
    }
    public Task<List<ContinueItem>> GetContinueWatching(CancellationToken cancel = default)
    {
        // Returns a List of ContinueItem directly. HideContinueItem and ShowContinueItem are the
        // calls that act on entries of this list.
        return _transport.CallAsync<List<ContinueItem>>("GET", "/v1/home/continue", Query(), null, cancel);
    }

    /// <remarks>Body: HideContinueItemBody.</remarks>
    public Task HideContinueItem(HideContinueItemBody body, CancellationToken cancel = default)
    {
        // Hiding is a PUT of the body to /hidden. ShowContinueItem reverses it with a DELETE on
        // the same path, keyed by category and tmdbId in the query.
        return _transport.CallAsync("PUT", "/v1/home/continue/hidden", Query(), body, cancel);
    }

    public Task ShowContinueItem(MediaCategory category, int tmdbId, CancellationToken cancel = default)
    {
        return _transport.CallAsync("DELETE", "/v1/home/continue/hidden", Query(("category", WireValues.Wire(category)), ("tmdbId", tmdbId.ToString(CultureInfo.InvariantCulture))), null, cancel);
    }

    public Task<HomeShelves> GetHomeShelves(HomeFilter? filter = null, CancellationToken cancel = default)
    {
        // filter is nullable; a null filter sends a null-valued pair instead of calling
        // WireValues.Wire on a missing value.
        return _transport.CallAsync<HomeShelves>("GET", "/v1/home/shelves", Query(("filter", filter is null ? null : WireValues.Wire(filter.Value))), null, cancel);
    }
    public Task<Library> GetLibrary(CancellationToken cancel = default)
    {
        return _transport.CallAsync<Library>("GET", "/v1/library", Query(), null, cancel);
    }
    public Task<SavedState> GetSavedState(MediaCategory category, int tmdbId, CancellationToken cancel = default)
    {
        // Category and tmdbId are always both sent, since neither parameter is optional. The route
        // is fixed, with no path ids.
        return _transport.CallAsync<SavedState>("GET", "/v1/library/state", Query(("category", WireValues.Wire(category)), ("tmdbId", tmdbId.ToString(CultureInfo.InvariantCulture))), null, cancel);
    }

    /// <summary>Add a playlist by Xtream credentials or M3U URL — validates by fetching (422 when the source can't be read). 201 the playlist.</summary>
    /// <remarks>Body: AddLivePlaylistBody.</remarks>
    public Task<LivePlaylist> AddLivePlaylist(AddLivePlaylistBody body, CancellationToken cancel = default)
    {
        // The body is passed through unchanged, and the created LivePlaylist comes back.
        return _transport.CallAsync<LivePlaylist>("POST", "/v1/live/playlists", Query(), body, cancel);
    }

    /// <summary>The caller's playlists (masked summaries).</summary>
    public Task<List<LivePlaylist>> ListLivePlaylists(CancellationToken cancel = default)
    {
        return _transport.CallAsync<List<LivePlaylist>>("GET", "/v1/live/playlists", Query(), null, cancel);
    }

    public Task RemoveLivePlaylist(string id, CancellationToken cancel = default)
    {
        return _transport.CallAsync("DELETE", "/v1/live/playlists/" + Uri.EscapeDataString(id), Query(), null, cancel);
    }

    /// <summary>Rename and/or change credentials (source replaced only when one is given — the edit sheet prefills with the masked URL).</summary>
    /// <remarks>Body: UpdateLivePlaylistBody.</remarks>
    public Task<LivePlaylist> UpdateLivePlaylist(UpdateLivePlaylistBody body, string id, CancellationToken cancel = default)
    {
        // PATCH with the playlist id in the path. Body comes before id in the parameter list, as
        // in the other update methods here.
        return _transport.CallAsync<LivePlaylist>("PATCH", "/v1/live/playlists/" + Uri.EscapeDataString(id), Query(), body, cancel);
    }

    public Task<LiveChannelList> ListLiveChannels(string id, CancellationToken cancel = default)
    {
        // Channels for one playlist come back as a LiveChannelList from the /channels sub-route.
        return _transport.CallAsync<LiveChannelList>("GET", "/v1/live/playlists/" + Uri.EscapeDataString(id) + "/channels", Query(), null, cancel);
    }

    /// <summary>Fast per-channel toggle — the UI flips its local flag immediately and calls this in the background.</summary>
    /// <remarks>Body: SetLiveFavoriteBody.</remarks>
    public Task SetLiveFavorite(SetLiveFavoriteBody body, string id, string channelId, CancellationToken cancel = default)
    {
        // The playlist id and channel id are escaped separately into the interpolated path. A
        // caller that has already flipped its local flag should still observe this task, so a
        // failure can undo the flag.
        return _transport.CallAsync("PUT", $"/v1/live/playlists/{Uri.EscapeDataString(id)}/channels/{Uri.EscapeDataString(channelId)}/favorite", Query(), body, cancel);
    }

    public Task MarkLiveWatched(string id, string channelId, CancellationToken cancel = default)
    {
        // A POST with no body: the route itself — playlist id, channel id and /watched — is the
        // whole message.
        return _transport.CallAsync("POST", $"/v1/live/playlists/{Uri.EscapeDataString(id)}/channels/{Uri.EscapeDataString(channelId)}/watched", Query(), null, cancel);
    }

    public Task<LiveGuide> GetLiveGuide(string id, int? hours = null, CancellationToken cancel = default)
    {
        // hours is optional. Null sends a null-valued pair; 6 is sent as "6".
        return _transport.CallAsync<LiveGuide>("GET", "/v1/live/playlists/" + Uri.EscapeDataString(id) + "/guide", Query(("hours", hours?.ToString(CultureInfo.InvariantCulture))), null, cancel);
    }

    public Task<List<LiveChannelMark>> ListLiveMarks(string id, CancellationToken cancel = default)
    {
        // Marks are read per playlist from their own /marks sub-route, separately from the channel
        // list.
        return _transport.CallAsync<List<LiveChannelMark>>("GET", "/v1/live/playlists/" + Uri.EscapeDataString(id) + "/marks", Query(), null, cancel);
    }

    public Task<LivePlaylistReading> GetLivePlaylistSource(string id, CancellationToken cancel = default)
    {
        // Returns a LivePlaylistReading rather than the LivePlaylist summaries that
        // ListLivePlaylists gives.
        return _transport.CallAsync<LivePlaylistReading>("GET", "/v1/live/playlists/" + Uri.EscapeDataString(id) + "/source", Query(), null, cancel);
    }

    public Task<CollectionFile> SetLocalFileMatch(LocalMatchTarget body, string id, CancellationToken cancel = default)
    {
        // Same LocalMatchTarget body as SetCollectionFileMatch, but keyed by a local file id
        // alone. It answers with the file instead of a CollectionItem.
        return _transport.CallAsync<CollectionFile>("PUT", "/v1/local-files/" + Uri.EscapeDataString(id) + "/match", Query(), body, cancel);
    }

    public Task<LocalFileStream> StreamLocalFile(string id, CancellationToken cancel = default)
    {
        // A POST with no body: the route names the file, and the returned LocalFileStream
        // describes the stream.
        return _transport.CallAsync<LocalFileStream>("POST", "/v1/local-files/" + Uri.EscapeDataString(id) + "/stream", Query(), null, cancel);
    }

    public Task<LocalFolder> AddLocalFolder(AddLocalFolderBody body, CancellationToken cancel = default)
    {
        return _transport.CallAsync<LocalFolder>("POST", "/v1/local-folders", Query(), body, cancel);
    }

    /// <remarks>Query: deviceId.</remarks>
    public Task<List<LocalFolder>> ListLocalFolders(string deviceId, CancellationToken cancel = default)
    {
        // deviceId is the only filter and is required by the signature. A null value still becomes
        // a null-valued pair rather than an error.
        return _transport.CallAsync<List<LocalFolder>>("GET", "/v1/local-folders", Query(
            ("deviceId", deviceId)
        ), null, cancel);
    }

    public Task RemoveLocalFolder(string id, CancellationToken cancel = default)
    {
        return _transport.CallAsync("DELETE", "/v1/local-folders/" + Uri.EscapeDataString(id), Query(), null, cancel);
    }

    /// <remarks>Body: ScanLocalFolderBody.</remarks>
    public Task<LocalFolder> ScanLocalFolder(ScanLocalFolderBody body, string id, CancellationToken cancel = default)
    {
        // A scan is written with PUT to the folder's /files sub-route, carrying
        // ScanLocalFolderBody; the updated LocalFolder comes back.
        return _transport.CallAsync<LocalFolder>("PUT", "/v1/local-folders/" + Uri.EscapeDataString(id) + "/files", Query(), body, cancel);
    }

    /// <summary>Refresh a NAS drive root's cached folder scan without changing its roots or output path.</summary>
    public Task<LocalFolder> RefreshNasFolder(string id, CancellationToken cancel = default)
    {
        // Unlike ScanLocalFolder, this sends no body. That is why a refresh cannot change the
        // folder's roots or output path.
        return _transport.CallAsync<LocalFolder>("POST", "/v1/local-folders/" + Uri.EscapeDataString(id) + "/refresh", Query(), null, cancel);
    }

    /// <summary>Remove the signed-in account and all subject-scoped catalog data. The response counts the row removed from each table.</summary>
    public Task<DeleteMeResponse> DeleteMe(CancellationToken cancel = default)
    {
        // A DELETE on /v1/me; the returned DeleteMeResponse is the only record of what was
        // removed.
        return _transport.CallAsync<DeleteMeResponse>("DELETE", "/v1/me", Query(), null, cancel);
    }

    /// <summary>The signed-in caller. profile is a label only.</summary>
    public Task<Me> GetMe(CancellationToken cancel = default)
    {
        // A GET on the same /v1/me route that DeleteMe deletes.
        return _transport.CallAsync<Me>("GET", "/v1/me", Query(), null, cancel);
    }

    /// <summary>Partial update — send a null value to clear an optional column.</summary>
    /// <remarks>Body: UpdatePreferencesBody.</remarks>
    public Task<Preferences> UpdatePreferences(UpdatePreferencesBody body, CancellationToken cancel = default)
    {
        // The PATCH answers with the resulting Preferences, not the body that was sent, so the
        // caller should keep the returned object.
        return _transport.CallAsync<Preferences>("PATCH", "/v1/me/preferences", Query(), body, cancel);
    }

    /// <remarks>Body: AddNasDriveBody.</remarks>
    public Task<NasDrive> AddNasDrive(AddNasDriveBody body, CancellationToken cancel = default)
    {
        return _transport.CallAsync<NasDrive>("POST", "/v1/nas", Query(), body, cancel);
    }

    public Task<List<NasDrive>> ListNasDrives(CancellationToken cancel = default)
    {
        return _transport.CallAsync<List<NasDrive>>("GET", "/v1/nas", Query(), null, cancel);
    }

    public Task<List<NasDownload>> ListNasDownloads(CancellationToken cancel = default)
    {
        // Downloads are listed from their own top-level route, /v1/nas-downloads, not nested under
        // a drive id.
        return _transport.CallAsync<List<NasDownload>>("GET", "/v1/nas-downloads", Query(), null, cancel);
    }

    public Task CancelNasDownload(string id, CancellationToken cancel = default)
    {
        // Cancels on the same top-level downloads route, using a download id rather than a drive
        // id.
        return _transport.CallAsync("DELETE", "/v1/nas-downloads/" + Uri.EscapeDataString(id), Query(), null, cancel);
    }

    public Task RemoveNasDrive(string id, CancellationToken cancel = default)
    {
        // Drives live under /v1/nas/{id} while downloads live under /v1/nas-downloads, so the two
        // kinds of ids address different routes.
        return _transport.CallAsync("DELETE", "/v1/nas/" + Uri.EscapeDataString(id), Query(), null, cancel);
    }

    /// <remarks>Body: UpdateNasDriveBody.</remarks>
    public Task<NasDrive> UpdateNasDrive(UpdateNasDriveBody body, string id, CancellationToken cancel = default)
    {
        return _transport.CallAsync<NasDrive>("PATCH", "/v1/nas/" + Uri.EscapeDataString(id), Query(), body, cancel);
    }

    /// <summary>Send a stream off to a NAS downloader.</summary>
    /// <remarks>Body: SaveToNasBody.</remarks>
    public Task<NasDownload> SaveToNas(SaveToNasBody body, string id, CancellationToken cancel = default)
    {
        // A download is started under its target drive: the drive id goes in the path, and what to
        // save goes in SaveToNasBody.
        return _transport.CallAsync<NasDownload>("POST", "/v1/nas/" + Uri.EscapeDataString(id) + "/downloads", Query(), body, cancel);
    }

    /// <summary>Register a sub-root of a drive as an indexed folder.</summary>
    /// <remarks>Body: AddNasFolderBody.</remarks>
    public Task<LocalFolder> AddNasFolder(AddNasFolderBody body, string id, CancellationToken cancel = default)
    {
        // Returns a LocalFolder, the same type AddLocalFolder and RefreshNasFolder return, so the
        // result fits with the local-folder calls.
        return _transport.CallAsync<LocalFolder>("POST", "/v1/nas/" + Uri.EscapeDataString(id) + "/folders", Query(), body, cancel);
    }

    public Task<NasFolderList> ListNasFolders(string id, string path = null, CancellationToken cancel = default)
    {
        // path is optional, and a null sends a null-valued pair. A given path is not escaped here
        // because it travels as a query value, not a path segment.
        return _transport.CallAsync<NasFolderList>("GET", "/v1/nas/" + Uri.EscapeDataString(id) + "/folders", Query(
            ("path", path)
        ), null, cancel);
    }

    /// <summary>Remove this user's preference for a title.</summary>
    public Task ClearTitlePick(MediaCategory category, int tmdbId, CancellationToken cancel = default)
    {
        // Category and tmdbId become two escaped path segments. Escaping the digits changes
        // nothing, so 42 stays "42".
        return _transport.CallAsync("DELETE", "/v1/picks/" + Uri.EscapeDataString(WireValues.Wire(category)) + "/" + Uri.EscapeDataString(tmdbId.ToString(CultureInfo.InvariantCulture)), Query(), null, cancel);
    }

    /// <summary>Upsert this user's per-title preferences.</summary>
    /// <remarks>Body: SetTitlePickBody.</remarks>
    public Task<TitlePick> SetTitlePick(SetTitlePickBody body, MediaCategory category, int tmdbId, CancellationToken cancel = default)
    {
        // A PUT on the same two-segment route that ClearTitlePick deletes, so setting and clearing
        // address a pick identically.
        return _transport.CallAsync<TitlePick>("PUT", "/v1/picks/" + Uri.EscapeDataString(WireValues.Wire(category)) + "/" + Uri.EscapeDataString(tmdbId.ToString(CultureInfo.InvariantCulture)), Query(), body, cancel);
    }

    public Task<Plan> GetPlan(CancellationToken cancel = default)
    {
        return _transport.CallAsync<Plan>("GET", "/v1/plan", Query(), null, cancel);
    }

    /// <remarks>Body: StartCheckoutBody.</remarks>
    public Task<RedirectUrl> StartCheckout(StartCheckoutBody body, CancellationToken cancel = default)
    {
        // Returns a RedirectUrl rather than following it; the caller is left to open the URL.
        return _transport.CallAsync<RedirectUrl>("POST", "/v1/plan/checkout", Query(), body, cancel);
    }

    /// <remarks>Body: OpenBillingPortalBody.</remarks>
    public Task<RedirectUrl> OpenBillingPortal(OpenBillingPortalBody body, CancellationToken cancel = default)
    {
        // Same RedirectUrl result as StartCheckout, so both billing actions end with the caller
        // navigating to a returned URL.
        return _transport.CallAsync<RedirectUrl>("POST", "/v1/plan/portal", Query(), body, cancel);
    }
    /// <summary>
    /// Service and remoteId form the path, and the four episode selectors are optional query pairs.
    /// Example: season 2, episode 5 sends "2" and "5", with null values for episodeName and
    /// fileName.
    /// </summary>
    public Task<PlaybackState> GetPlaybackStatus(DebridService service, string remoteId, int? season = null, int? episode = null, string episodeName = null, string fileName = null, CancellationToken cancel = default)
    {
        return _transport.CallAsync<PlaybackState>("GET", "/v1/playback/" + Uri.EscapeDataString(WireValues.Wire(service)) + "/" + Uri.EscapeDataString(remoteId), Query(
            ("season", season?.ToString(CultureInfo.InvariantCulture)),
            ("episode", episode?.ToString(CultureInfo.InvariantCulture)),
            ("episodeName", episodeName),
            ("fileName", fileName)
        ), null, cancel);
    }

    /// <remarks>Body: ResolvePlaybackBody.</remarks>
    public Task<PlaybackState> ResolvePlayback(ResolvePlaybackBody body, CancellationToken cancel = default)
    {
        // A POST with the body to the fixed /resolve route, returning the same PlaybackState type
        // as GetPlaybackStatus.
        return _transport.CallAsync<PlaybackState>("POST", "/v1/playback/resolve", Query(), body, cancel);
    }

    /// <summary>Remove "continue watching" progress; omit season/episode for the whole item, pass them to forget one episode.</summary>
    /// <remarks>Query: season, episode.</remarks>
    public Task DeleteProgress(MediaCategory category, int tmdbId, int? season = null, int? episode = null, CancellationToken cancel = default)
    {
        // category and tmdbId are always sent; season and episode are null-valued pairs unless
        // given. Example: a series with tmdbId 42, season 1, episode 3 sends "42", "1" and "3".
        return _transport.CallAsync("DELETE", "/v1/progress", Query(
            ("category", WireValues.Wire(category)),
            ("tmdbId", tmdbId.ToString(CultureInfo.InvariantCulture)),
            ("season", season?.ToString(CultureInfo.InvariantCulture)),
            ("episode", episode?.ToString(CultureInfo.InvariantCulture))
        ), null, cancel);
    }

    /// <summary>List the caller's own watch progress — the one call a client needs per hydration instead of one state request per title: no filters = the cross-device continue list (cap 20, newest watched first); category + tmdbId = every episode row of one title. Same rows and semantics as GET /v1/library/state's progress (staleness rule included).</summary>
    /// <remarks>Query: category, tmdbId, limit.</remarks>
    public Task<List<WatchProgress>> ListProgress(MediaCategory? category = null, int? tmdbId = null, int? limit = null, CancellationToken cancel = default)
    {
        // Every filter is optional, so a call with none sends three null-valued pairs. category is
        // nullable and checked before Wire is applied to its value.
        return _transport.CallAsync<List<WatchProgress>>("GET", "/v1/progress", Query(
            ("category", category is null ? null : WireValues.Wire(category.Value)),
            ("tmdbId", tmdbId?.ToString(CultureInfo.InvariantCulture)),
            ("limit", limit?.ToString(CultureInfo.InvariantCulture))
        ), null, cancel);
    }

    /// <summary>Report playback progress (resume UI). Ownership is keyed on the caller's session; profile is a label only.</summary>
    /// <remarks>Body: SaveProgressBody.</remarks>
    public Task<WatchProgress> SaveProgress(SaveProgressBody body, CancellationToken cancel = default)
    {
        // A PUT of the progress body; the stored WatchProgress is what comes back.
        return _transport.CallAsync<WatchProgress>("PUT", "/v1/progress", Query(), body, cancel);
    }

    /// <summary>Search TMDB across movie and tv.</summary>
    /// <remarks>Query: q.</remarks>
    public Task<SearchResults> SearchAll(string q, CancellationToken cancel = default)
    {
        // q is the only parameter, and a null q sends a null-valued pair.
        return _transport.CallAsync<SearchResults>("GET", "/v1/search", Query(
            ("q", q)
        ), null, cancel);
    }

    /// <remarks>Query: includeLowQuality.</remarks>
    public Task<SourceList> ListSources(MediaCategory category, int tmdbId, int? season = null, int? episode = null, Resolution? maxResolution = null, string includeLowQuality = null, CancellationToken cancel = default)
    {
        // maxResolution is nullable and checked before WireValues.Wire is called.
        // includeLowQuality is a string sent as-is, so the caller provides its literal text.
        return _transport.CallAsync<SourceList>("GET", "/v1/sources", Query(
            ("category", WireValues.Wire(category)),
            ("tmdbId", tmdbId.ToString(CultureInfo.InvariantCulture)),
            ("season", season?.ToString(CultureInfo.InvariantCulture)),
            ("episode", episode?.ToString(CultureInfo.InvariantCulture)),
            ("maxResolution", maxResolution is null ? null : WireValues.Wire(maxResolution.Value)),
            ("includeLowQuality", includeLowQuality)
        ), null, cancel);
    }
    /// <summary>
    /// Reports tracks for one version, keyed by infoHash in the path. There is no result, only
    /// completion.
    /// </summary>
    public Task ReportVersionTracks(ReportVersionTracksBody body, string infoHash, CancellationToken cancel = default)
    {
        return _transport.CallAsync("PUT", "/v1/sources/" + Uri.EscapeDataString(infoHash) + "/tracks", Query(), body, cancel);
    }

    public Task<SourceFeeds> GetSourceFeeds(MediaCategory category, int tmdbId, int? season = null, int? episode = null, CancellationToken cancel = default)
    {
        // The same four selector pairs, in the same order, as ListSources and GetSubtitleFeed,
        // without the quality options.
        return _transport.CallAsync<SourceFeeds>("GET", "/v1/sources/feeds", Query(
            ("category", WireValues.Wire(category)),
            ("tmdbId", tmdbId.ToString(CultureInfo.InvariantCulture)),
            ("season", season?.ToString(CultureInfo.InvariantCulture)),
            ("episode", episode?.ToString(CultureInfo.InvariantCulture))
        ), null, cancel);
    }
    public Task<SourceList> RankSources(RankSourcesBody body, CancellationToken cancel = default)
    {
        // A POST with RankSourcesBody, returning the same SourceList type as ListSources.
        return _transport.CallAsync<SourceList>("POST", "/v1/sources/rank", Query(), body, cancel);
    }
    public Task<RecommendedSource> GetRecommendedSource(CancellationToken cancel = default)
    {
        // Non-adult counterpart of GetRecommendedAdultSource, with the same RecommendedSource
        // result.
        return _transport.CallAsync<RecommendedSource>("GET", "/v1/sources/recommended", Query(), null, cancel);
    }
    public Task<SubtitleFeed> GetSubtitleFeed(MediaCategory category, int tmdbId, int? season = null, int? episode = null, CancellationToken cancel = default)
    {
        // Same selector pairs as GetSourceFeeds; season and episode stay null-valued unless given.
        return _transport.CallAsync<SubtitleFeed>("GET", "/v1/subtitles/feed", Query(
            ("category", WireValues.Wire(category)),
            ("tmdbId", tmdbId.ToString(CultureInfo.InvariantCulture)),
            ("season", season?.ToString(CultureInfo.InvariantCulture)),
            ("episode", episode?.ToString(CultureInfo.InvariantCulture))
        ), null, cancel);
    }

    public Task<SubtitleList> RankSubtitles(RankSubtitlesBody body, CancellationToken cancel = default)
    {
        // Mirrors RankSources: the body goes in, and a SubtitleList comes out.
        return _transport.CallAsync<SubtitleList>("POST", "/v1/subtitles/rank", Query(), body, cancel);
    }

    public Task<MediaDetail> GetTitle(MediaCategory category, int tmdbId, CancellationToken cancel = default)
    {
        // Category and tmdbId become two escaped path segments, giving /v1/titles/ followed by the
        // wire category, then "/42" for tmdbId 42.
        return _transport.CallAsync<MediaDetail>("GET", "/v1/titles/" + Uri.EscapeDataString(WireValues.Wire(category)) + "/" + Uri.EscapeDataString(tmdbId.ToString(CultureInfo.InvariantCulture)), Query(), null, cancel);
    }
    public Task<List<MediaItem>> GetRecommendations(MediaCategory category, int tmdbId, CancellationToken cancel = default)
    {
        // The same two segments as GetTitle with /recommendations appended, built by interpolation
        // but escaped the same way.
        return _transport.CallAsync<List<MediaItem>>("GET", $"/v1/titles/{Uri.EscapeDataString(WireValues.Wire(category))}/{Uri.EscapeDataString(tmdbId.ToString(CultureInfo.InvariantCulture))}/recommendations", Query(), null, cancel);
    }

    public Task<SeasonDetail> GetSeason(MediaCategory category, int tmdbId, int season, CancellationToken cancel = default)
    {
        // Adds /seasons/{season}. season is required and formatted with the invariant culture, so
        // season 3 ends the route with /seasons/3.
        return _transport.CallAsync<SeasonDetail>("GET", $"/v1/titles/{Uri.EscapeDataString(WireValues.Wire(category))}/{Uri.EscapeDataString(tmdbId.ToString(CultureInfo.InvariantCulture))}/seasons/{Uri.EscapeDataString(season.ToString(CultureInfo.InvariantCulture))}", Query(), null, cancel);
    }

    /// <summary>Add (or update) the caller's watch-later entry; the first add creates a default 'auto' list. Returns the item with its list.</summary>
    /// <remarks>Body: AddToWatchLaterBody.</remarks>
    public Task<WatchLaterItem> AddToWatchLater(AddToWatchLaterBody body, CancellationToken cancel = default)
    {
        // The returned WatchLaterItem includes its list, so the caller learns which list the entry
        // landed in without another request.
        return _transport.CallAsync<WatchLaterItem>("PUT", "/v1/watch-later", Query(), body, cancel);
    }

    public Task RemoveFromWatchLater(string id, CancellationToken cancel = default)
    {
        // Removal is by watch-later item id in the path, unlike favorites removal, which uses
        // category and tmdbId in the query.
        return _transport.CallAsync("DELETE", "/v1/watch-later/" + Uri.EscapeDataString(id), Query(), null, cancel);
    }

    /// <summary>Persist a user-chosen order for one list's manual watch-later items (edit mode); renumbers them 1..n.</summary>
    /// <remarks>Body: ReorderWatchLaterBody.</remarks>
    public Task ReorderWatchLater(ReorderWatchLaterBody body, CancellationToken cancel = default)
    {
        // A whole-order PUT to a fixed route with ReorderWatchLaterBody and no result, so each
        // call sends the complete new ordering rather than a single move.
        return _transport.CallAsync("PUT", "/v1/watch-later/order", Query(), body, cancel);
    }

    /// <summary>
    /// Lets each method write its query pairs inline through params. Calling it with no arguments
    /// yields an empty array, never null.
    /// </summary>
    private static (string, string)[] Query(params (string, string)[] pairs)
    {
        // Returns the very array it received, unfiltered, so null-valued pairs and their order
        // reach Transport unchanged.
        return pairs;
    }
}
