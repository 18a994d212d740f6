/*
 * Serves as the app-wide object graph. Shared services (auth, HTTP transport, API client, toasts)
 * are built once in static fields, in dependency order. Navigation hooks are settable delegates
 * that the UI replaces. Per-user models live in User, which is created after sign-in and stored in
 * SignedIn.
 */
using System;
using Gardanor.Api;
using Gardanor.Auth;
using Gardanor.Data;
using Gardanor.Screens;
using Gardanor.Local;
using Gardanor.Downloads;
using Gardanor.Play;
using Gardanor.Live;

namespace Gardanor
{
    public static class Graph
    {
        public static readonly AuthModel Auth = new AuthModel();
        /// <summary>
        /// Transport gets a callback rather than a token, so each request asks Auth for the current
        /// access token.
        /// </summary>
        public static readonly Transport Transport = new Transport(AppConfig.ApiUrl, cancel => Auth.AccessTokenAsync(cancel));
        public static readonly GardanorApi Api = new GardanorApi(Transport);
        public static readonly ToastCenter Toasts = new ToastCenter();

        /// <summary>
        /// Hooks default to no-ops, so calls made before the UI assigns them do nothing. The
        /// PickDriveFolder default reports null, meaning no folder was picked.
        /// </summary>
        public static Action<string> OpenSource { get; set; } = _ => { };
        public static Action<FilesPage.Place> OpenFiles { get; set; } = _ => { };
        public static Action<NasDrive, MediaCategory, Action<string>> PickDriveFolder { get; set; } = (_, _, picked) => picked(null);
        public static Action ShowDownloads { get; set; } = () => { };
        public static Action<TitleRef> Open { get; set; } = _ => { };

        public static User SignedIn { get; set; }
        /// <summary>
        /// Throws when no user is signed in, unlike SignedIn, which just returns null.
        /// </summary>
        public static User Current => SignedIn ?? throw new InvalidOperationException("Not signed in");

        public sealed class User
        {
            public AccountModel Account { get; }
            public SetupModel Setup { get; }
            public PlayController Player { get; }
            public SearchModel Search { get; }
            public LocalFiles Files { get; }
            public LibraryModel Library { get; }
            public Downloads.Downloads Downloads { get; }
            public DownloadsList DownloadsList { get; }
            public LiveModel Live { get; }
            public Adult.AdultModel Adult { get; }

            /// <summary>
            /// Order matters: Player needs Setup and Files, and Downloads needs Player. Downloads
            /// and Adult are then assigned back onto Player, because they depend on it.
            /// </summary>
            public User()
            {
                Account = new AccountModel(Api);
                Setup = new SetupModel(Api, Account);
                Files = new LocalFiles(Api, Account, Toasts);
                Library = new LibraryModel(Api, Toasts);
                Player = new PlayController(Api, Account, Toasts, Setup, Files);
                // Downloads is keyed by user id, and "signed-out" is used when Auth has none.
                Downloads = new Downloads.Downloads(Auth.UserId ?? "signed-out", Player, Toasts);
                Player.Downloads = Downloads;
                DownloadsList = new DownloadsList(Downloads, Files, Toasts);
                Search = new SearchModel(Api);
                Live = new LiveModel(Api, Toasts);
                Adult = new Adult.AdultModel(Api, Toasts);
                Player.Adult = Adult;
            }
        }
    }
}
