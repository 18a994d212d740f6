/*
 * Shows a film trailer in a black, rounded frame. The web view starts hidden, with a spinner and a
 * close button over it. The constructor builds these layers and starts LoadAsync without awaiting
 * it. LoadAsync prepares the WebView2 core and builds a wrapper page that embeds the player. It
 * answers the request for PageUrl with that page from memory, then navigates there. Once the page
 * posts "playing", the message handler removes the spinner and fades the web view in. SizeChanged
 * keeps the view at the largest 16:9 fit, and Stop closes the web view.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Gardanor;
using Gardanor.Theme;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Gardanor.Components;

/// <summary>
/// Trailer stage: a YouTube player in a 16:9 frame over black, with a close button and the
/// spinner that stands while it loads. The player's embed is wrapped in a small document served
/// under the API host's origin, and that wrapper hosts the IFrame. The wrapper listens to the
/// player's messages and reports back once playback starts or autoplay is blocked, or after a
/// few seconds with no word from the player at all; only then does the spinner come down and
/// the player fade in.
/// </summary>
public sealed class TrailerPlayer : Grid
{
    /// <summary>
    /// The wrapper page takes the API host's origin, which matches the origin= value given to the
    /// player. Its request is answered locally and never reaches that server.
    /// </summary>
    static readonly string PageUrl = $"https://{AppConfig.ApiUrl.Host}/__gardanor-trailer";
    readonly WebView2 web;
    readonly ProgressRing spinner;

    /// <param name="youTubeKey">The video to play.</param>
    /// <param name="close">Called back when the close button is used.</param>
    public TrailerPlayer(string youTubeKey, Action close)
    {
        // Starting at zero opacity keeps the player hidden until it reports in. The message
        // handler's Opacity check relies on this starting value.
        web = new WebView2 { Opacity = 0, DefaultBackgroundColor = Colors.Black };
        spinner = new ProgressRing { IsActive = true, Width = 28, Height = 28 };
        spinner.Foreground = Ui.White(0.8);

        Background = Ui.Black();
        CornerRadius = new CornerRadius(12);
        // Refits on every resize; the center alignments below keep the fitted view centered, with
        // black bars on the spare sides.
        SizeChanged += (_, e) => Contain(e.NewSize);

        web.HorizontalAlignment = HorizontalAlignment.Center;
        web.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(web);
        spinner.HorizontalAlignment = HorizontalAlignment.Center;
        spinner.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(spinner);

        Button closeButton = Ui.Button(Ui.Icon(Ui.Glyph.Close, 12, Ui.White()), "IconButton", close, "Close (Esc)");
        closeButton.Width = closeButton.Height = 32;
        closeButton.CornerRadius = new CornerRadius(16);
        closeButton.Background = Tokens.Brush("Glass");
        closeButton.Margin = new Thickness(12);
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        closeButton.VerticalAlignment = VerticalAlignment.Top;
        this.Children.Add(closeButton);

        // Not awaited, so the constructor returns with the spinner running. Failures during core
        // setup are caught inside LoadAsync.
        LoadAsync(youTubeKey);
    }

    /// <summary>Sizes the web view to the largest 16:9 rectangle the stage holds.</summary>
    void Contain(Size stage)
    {
        // Takes the smaller of the stage width and the width the height allows at 16:9. For a
        // 1280x600 stage, 600*16/9 is 1066.67, giving 1066.67x600. For 800x600 it gives 800x450.
        double width = Math.Min(stage.Width, stage.Height * 16.0 / 9.0);
        this.web.Width = width;
        this.web.Height = width * 9.0 / 16.0;
    }

    async Task LoadAsync(string key)
    {
        try
        {
            await this.web.EnsureCoreWebView2Async();
        }
        catch (Exception)
        {
            // On failure the spinner stops but stays in place, and the web view remains
            // transparent.
            this.spinner.IsActive = false;
            return;
        }

        CoreWebView2 core = this.web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;

        // This must name the same host as PageUrl so that the origin passed to the player is the
        // wrapper page's own.
        string launchOrigin = Uri.EscapeDataString("https://" + AppConfig.ApiUrl.Host);
        // Escaping the key keeps any characters in it from adding query parameters of their own.
        string embed = "https://www.youtube-nocookie.com/embed/" + Uri.EscapeDataString(key)
            + "?autoplay=1&playsinline=1&rel=0&enablejsapi=1&origin=" + launchOrigin;

        // The wrapper keeps asking the player to talk to it until it answers, then subscribes
        // to autoplay being blocked. It posts "playing" back to the app when the player reports
        // the playing state or a blocked autoplay, or after six seconds if the player never
        // answered at all.
        string html = "<!doctype html><html><head><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n" +
            "<style>html,body{margin:0;height:100%;background:#000;overflow:hidden}iframe{border:0;width:100%;height:100%}</style>\n" +
            "</head><body><iframe src=\"" + embed + "\" allow=\"autoplay; encrypted-media; picture-in-picture; fullscreen\" allowfullscreen\n" +
            "referrerpolicy=\"strict-origin-when-cross-origin\"></iframe>\n" +
            "<script>\n" +
            "const Y = 'https://www.youtube-nocookie.com'\n" +
            "const frame = document.querySelector('iframe')\n" +
            "let heard = false, shown = false\n" +
            "const send = m => frame.contentWindow && frame.contentWindow.postMessage(JSON.stringify({ ...m, id: 1, channel: 'widget' }), Y)\n" +
            "const poke = setInterval(() => send({ event: 'listening' }), 250)\n" +
            "const show = () => {\n" +
            "  if (shown) return\n" +
            "  shown = true\n" +
            "  clearInterval(poke)\n" +
            "  window.chrome.webview.postMessage('playing')\n" +
            "}\n" +
            "setTimeout(() => heard || show(), 6000)\n" +
            "addEventListener('message', e => {\n" +
            "  if (e.origin !== Y || e.source !== frame.contentWindow || typeof e.data !== 'string') return\n" +
            "  let d\n" +
            "  try { d = JSON.parse(e.data) } catch { return }\n" +
            "  if (!heard) {\n" +
            "    heard = true\n" +
            "    clearInterval(poke)\n" +
            "    send({ event: 'command', func: 'addEventListener', args: ['onAutoplayBlocked'] })\n" +
            "  }\n" +
            "  const state = d.event === 'onStateChange' ? d.info\n" +
            "    : d.event === 'infoDelivery' || d.event === 'initialDelivery' ? d.info && d.info.playerState : undefined\n" +
            "  if (state === 1 || d.event === 'onAutoplayBlocked') show()\n" +
            "})\n" +
            "</script></body></html>";

        // Only document requests for exactly PageUrl reach the handler below. The iframe and its
        // resources load from the network as usual.
        core.AddWebResourceRequestedFilter(PageUrl, CoreWebView2WebResourceContext.Document);
        core.WebResourceRequested += (_, e) =>
        {
            // A fresh stream is built per request, so a repeated navigation still gets the whole
            // page.
            IRandomAccessStream body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(html)).AsRandomAccessStream();
            e.Response = core.Environment.CreateWebResourceResponse(body, 200, "OK", "Content-Type: text/html; charset=utf-8");
        };
        // Marks new-window requests handled without supplying a window, so links and pop-ups from
        // the player open nothing.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.WebMessageReceived += (_, message) =>
        {
            // Ignores any other message, and any "playing" after the fade has begun, so the fade
            // runs once.
            if (message.TryGetWebMessageAsString() != "playing" || this.web.Opacity > 0)
            {
                return;
            }

            this.spinner.IsActive = false;
            this.spinner.Visibility = Visibility.Collapsed;
            Motion.Fade(this.web, 1.0, Motion.Medium);
        };
        // Navigates only after the filter and handlers are attached, so the first request for
        // PageUrl is served by the handler.
        core.Navigate(PageUrl);
    }

    /// <summary>Releases the player when the trailer closes.</summary>
    public void Stop() => this.web.Close();
}
