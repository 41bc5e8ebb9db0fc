// Stand-in for Microsoft.Web.WebView2.Core (WebView2 runtime = Edge, which cannot run here).
// Only the members TaltaTra Studio calls. They hand on to Debian's Chromium through PuppeteerSharp:
// one Chromium window per environment, its first page is the CoreWebView2. Events are raised on the UI thread.
// Every PuppeteerSharp call runs on the thread pool, never with the UI thread's synchronization context.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled, HostNameNotResolved, CannotConnect }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
    public enum CoreWebView2PrintMediaSize { Default, Custom }
    public enum CoreWebView2PrintOrientation { Portrait, Landscape }
    public enum CoreWebView2PrintDuplex { Default, OneSided, TwoSidedLongEdge, TwoSidedShortEdge }

    public sealed class CoreWebView2Environment
    {
        internal IBrowser Browser;

        /// <summary>
        /// A null browserExecutableFolder falls back to /usr/bin/chromium here; WebView2 treats
        /// null as "use the installed Evergreen runtime".
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            var options = new LaunchOptions
            {
                ExecutablePath = Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium"),
                Headless = Environment.GetEnvironmentVariable("DISPLAY") == null,
                UserDataDir = userDataFolder,
                DefaultViewport = null,
                IgnoredDefaultArgs = new[] { "--enable-automation" },
                Args = new[] { "--test-type", "--disable-features=Translate", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--disable-dev-shm-usage" }
            };
            return new CoreWebView2Environment { Browser = await Task.Run(() => Puppeteer.LaunchAsync(options)).ConfigureAwait(false) };
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }

        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }

    /// <summary>
    /// Nothing in this stub reads these settings, so changing them has no effect, unlike WebView2,
    /// where for example AreDevToolsEnabled = false turns off the dev tools and
    /// AreDefaultContextMenusEnabled = false hides the context menu.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2PrintSettings
    {
        public string PrinterName { get; set; }
        /// <summary>
        /// MediaSize is ignored: PrintAsync always sends PageWidth x PageHeight as a custom media
        /// size. WebView2 uses the printer's default paper for Default and the page size only for
        /// Custom.
        /// </summary>
        public CoreWebView2PrintMediaSize MediaSize { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public double MarginTop { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public double MarginLeft { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;
        public double ScaleFactor { get; set; } = 1;
        public int Copies { get; set; } = 1;
        /// <summary>
        /// PagesPerSide is never read here, so every page prints on its own sheet whatever the
        /// value.
        /// </summary>
        public int PagesPerSide { get; set; } = 1;
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        /// <summary>
        /// Default is sent to lp as one-sided here, whereas WebView2 leaves the printer's own
        /// duplex default in place.
        /// </summary>
        public CoreWebView2PrintDuplex Duplex { get; set; }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase, Headers;
    }

    public sealed class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    /// <summary>
    /// Setting Handled here closes the popup only after Chromium has already opened it; WebView2
    /// never opens the window when Handled is true.
    /// </summary>
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    /// <summary>
    /// These args carry no Uri or PermissionKind. Only Deny changes anything here: Allow behaves
    /// like Default and still lets Chromium's own prompt run, whereas WebView2 grants an Allow
    /// without asking the user.
    /// </summary>
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    /// <summary>
    /// Handled is never read here; only Cancel has an effect, and it cancels a download that
    /// Chromium has already begun. WebView2 uses Handled to hide its download UI.
    /// </summary>
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } public bool Handled { get; set; } }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; } }

    public sealed class CoreWebView2
    {
        // window.chrome.webview for the page, and the permission questions routed to PermissionRequested.
        private const string Bridge = @"(() => {
  const listeners = [];
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: m => window.__webview2Post(JSON.stringify(m), location.href),
    addEventListener: (type, f) => { if (type === 'message') listeners.push(f); },
    removeEventListener: (type, f) => { const i = listeners.indexOf(f); if (type === 'message' && i >= 0) listeners.splice(i, 1); }
  };
  Object.defineProperty(window, '__webview2Deliver', { value: data => { for (const f of listeners.slice()) f({ data: data }); } });
  const ask = (kind, run, refuse) => window.__webview2Permission(kind, location.href).then(state => state === 'deny' ? refuse() : run());
  if (window.Notification) { const request = Notification.requestPermission.bind(Notification); Notification.requestPermission = () => ask('notifications', request, () => Promise.resolve('denied')); }
  if (navigator.geolocation) { const get = navigator.geolocation.getCurrentPosition.bind(navigator.geolocation); navigator.geolocation.getCurrentPosition = (ok, fail, o) => ask('geolocation', () => get(ok, fail, o), () => fail && fail({ code: 1, message: 'User denied Geolocation' })); }
  if (navigator.mediaDevices) { const media = navigator.mediaDevices.getUserMedia.bind(navigator.mediaDevices); navigator.mediaDevices.getUserMedia = c => ask('media', () => media(c), () => Promise.reject(new DOMException('Permission denied', 'NotAllowedError'))); }
})();";

        private readonly IPage page;
        private readonly SynchronizationContext ui;
        private readonly List<Regex> filters = new List<Regex>();
        private readonly HashSet<IPage> popups = new HashSet<IPage>();
        private Task posting = Task.FromResult(0);

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; private set; }
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        private CoreWebView2(CoreWebView2Environment environment, IPage page, SynchronizationContext ui)
        {
            Environment = environment;
            this.page = page;
            this.ui = ui;
        }

        internal static async Task<CoreWebView2> AttachAsync(CoreWebView2Environment environment, SynchronizationContext ui)
        {
            IPage[] pages = await environment.Browser.PagesAsync().ConfigureAwait(false);
            IPage page = pages.Length > 0 ? pages[0] : await environment.Browser.NewPageAsync().ConfigureAwait(false);
            var core = new CoreWebView2(environment, page, ui);
            await page.ExposeFunctionAsync<string, string, bool>("__webview2Post", core.OnPost).ConfigureAwait(false);
            await page.ExposeFunctionAsync<string, string, Task<string>>("__webview2Permission", core.OnPermission).ConfigureAwait(false);
            await page.EvaluateExpressionOnNewDocumentAsync(Bridge).ConfigureAwait(false);
            await page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
            page.Request += core.OnRequest;
            page.Popup += core.OnPopup;
            ICDPSession session = await environment.Browser.Target.CreateCDPSessionAsync().ConfigureAwait(false);
            session.MessageReceived += (s, e) => { if (e.MessageID == "Browser.downloadWillBegin") core.OnDownload(session, e.MessageData.GetProperty("guid").GetString()); };
            await session.SendAsync("Browser.setDownloadBehavior", new Dictionary<string, object> { { "behavior", "default" }, { "eventsEnabled", true } }).ConfigureAwait(false);
            return core;
        }

        private Task<T> OnUi<T>(Func<T> action)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            ui.Post(delegate { try { done.SetResult(action()); } catch (Exception e) { done.SetException(e); } }, null);
            return done.Task;
        }

        private bool OnPost(string json, string source)
        {
            OnUi(() => { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = json }); return true; });
            return true;
        }

        private async Task<string> OnPermission(string kind, string uri)
        {
            CoreWebView2PermissionState state = await OnUi(() => { var e = new CoreWebView2PermissionRequestedEventArgs(); PermissionRequested?.Invoke(this, e); return e.State; }).ConfigureAwait(false);
            return state == CoreWebView2PermissionState.Deny ? "deny" : "ask";
        }

        private async void OnDownload(ICDPSession session, string guid)
        {
            bool cancel = await OnUi(() => { var e = new CoreWebView2DownloadStartingEventArgs(); DownloadStarting?.Invoke(this, e); return e.Cancel; }).ConfigureAwait(false);
            if (cancel) await session.SendAsync("Browser.cancelDownload", new Dictionary<string, object> { { "guid", guid } }).ConfigureAwait(false);
        }

        private async void OnPopup(object sender, PopupEventArgs e)
        {
            lock (popups) if (!popups.Add(e.PopupPage)) return;
            bool handled = await OnUi(() => { var args = new CoreWebView2NewWindowRequestedEventArgs(); NewWindowRequested?.Invoke(this, args); return args.Handled; }).ConfigureAwait(false);
            if (handled) await e.PopupPage.CloseAsync().ConfigureAwait(false);
        }

        private async void OnRequest(object sender, RequestEventArgs e)
        {
            IRequest request = e.Request;
            try
            {
                if (request.IsNavigationRequest && request.Frame == page.MainFrame)
                {
                    bool cancel = await OnUi(() => { var args = new CoreWebView2NavigationStartingEventArgs { Uri = request.Url }; NavigationStarting?.Invoke(this, args); return args.Cancel; }).ConfigureAwait(false);
                    if (cancel) { await request.AbortAsync(RequestAbortErrorCode.Aborted).ConfigureAwait(false); return; }
                }
                if (!filters.Exists(f => f.IsMatch(request.Url))) { await request.ContinueAsync().ConfigureAwait(false); return; }
                CoreWebView2WebResourceResponse response = await OnUi(() =>
                {
                    var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = request.Url } };
                    WebResourceRequested?.Invoke(this, args);
                    return args.Response;
                }).ConfigureAwait(false);
                if (response == null) { await request.ContinueAsync().ConfigureAwait(false); return; }
                var headers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in (response.Headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                var body = new MemoryStream();
                if (response.Content != null) response.Content.CopyTo(body);
                await request.RespondAsync(new ResponseData { Status = (HttpStatusCode)response.StatusCode, Headers = headers, BodyData = body.ToArray() }).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                Trace.WriteLine("WebView2 stand-in: request " + request.Url + ": " + error.Message);
            }
        }

        /// <summary>
        /// The context argument is ignored: every filter matches requests of all kinds, and the URI
        /// wildcard pattern is the only test.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return (await Task.Run(() => page.EvaluateExpressionOnNewDocumentAsync(javaScript)).ConfigureAwait(false)).Identifier;
        }

        public async void Navigate(string uri)
        {
            bool success = true;
            try { await Task.Run(() => page.GoToAsync(uri)).ConfigureAwait(false); }
            catch (NavigationException) { success = false; }
            // Every failed navigation is reported as OperationCanceled here, whatever the cause.
            // WebView2 gives the specific status, such as HostNameNotResolved or CannotConnect.
            await OnUi(() => { NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = success ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.OperationCanceled }); return true; }).ConfigureAwait(false);
        }

        // As WebView2: the script's completion value JSON-encoded, "null" for undefined or an exception.
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    IJSHandle value = await page.EvaluateExpressionHandleAsync(javaScript).ConfigureAwait(false);
                    return await page.EvaluateFunctionAsync<string>("v => { const j = JSON.stringify(v); return j === undefined ? 'null' : j; }", value).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            catch (EvaluationFailedException) { return "null"; }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            posting = posting.ContinueWith(_ => page.EvaluateExpressionAsync("window.__webview2Deliver(" + webMessageAsJson + ")"), TaskScheduler.Default).Unwrap();
        }

        // Prints the page as PDF at the settings' size and margins and hands it to CUPS (lp) for settings.PrinterName.
        public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings settings)
        {
            if (string.IsNullOrEmpty(settings.PrinterName) || Run("lpstat", "-p \"" + settings.PrinterName + "\"") != 0) return CoreWebView2PrintStatus.PrinterUnavailable;
            Func<double, string> inches = v => v.ToString(CultureInfo.InvariantCulture) + "in";
            var options = new PdfOptions
            {
                Width = inches(settings.PageWidth),
                Height = inches(settings.PageHeight),
                Landscape = settings.Orientation == CoreWebView2PrintOrientation.Landscape,
                MarginOptions = new MarginOptions { Top = inches(settings.MarginTop), Bottom = inches(settings.MarginBottom), Left = inches(settings.MarginLeft), Right = inches(settings.MarginRight) },
                Scale = (decimal)settings.ScaleFactor,
                PrintBackground = settings.ShouldPrintBackgrounds,
                DisplayHeaderFooter = settings.ShouldPrintHeaderAndFooter
            };
            byte[] pdf = await Task.Run(() => page.PdfDataAsync(options)).ConfigureAwait(false);
            string file = Path.Combine(Path.GetTempPath(), "webview2-print-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(file, pdf);
            try
            {
                string sides = settings.Duplex == CoreWebView2PrintDuplex.TwoSidedLongEdge ? "two-sided-long-edge" : settings.Duplex == CoreWebView2PrintDuplex.TwoSidedShortEdge ? "two-sided-short-edge" : "one-sided";
                string media = "Custom." + settings.PageWidth.ToString("0.###", CultureInfo.InvariantCulture) + "x" + settings.PageHeight.ToString("0.###", CultureInfo.InvariantCulture) + "in";
                return Run("lp", "-d \"" + settings.PrinterName + "\" -n " + settings.Copies + " -o media=" + media + " -o sides=" + sides + " \"" + file + "\"") == 0 ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.OtherError;
            }
            finally { File.Delete(file); }
        }

        private static int Run(string program, string arguments)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    process.StandardOutput.ReadToEnd();
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return -1; }
        }

        internal Task BringToFrontAsync() { return Task.Run(() => page.BringToFrontAsync()); }

        // Chromium's window over the control's screen area, or minimized while another window of the program is active.
        internal Task SetBoundsAsync(System.Drawing.Rectangle screen) { return Task.Run(() => WindowAsync(new Dictionary<string, object> { { "windowState", "normal" } }, new Dictionary<string, object> { { "left", screen.Left }, { "top", screen.Top }, { "width", screen.Width }, { "height", screen.Height } })); }

        internal Task MinimizeAsync() { return Task.Run(() => WindowAsync(new Dictionary<string, object> { { "windowState", "minimized" } })); }

        private async Task WindowAsync(params Dictionary<string, object>[] steps)
        {
            ICDPSession session = await page.Target.CreateCDPSessionAsync().ConfigureAwait(false);
            var window = await session.SendAsync("Browser.getWindowForTarget").ConfigureAwait(false);
            foreach (var bounds in steps)
                await session.SendAsync("Browser.setWindowBounds", new Dictionary<string, object> { { "windowId", window.Value.GetProperty("windowId").GetInt32() }, { "bounds", bounds } }).ConfigureAwait(false);
            await session.DetachAsync().ConfigureAwait(false);
        }
    }
}
