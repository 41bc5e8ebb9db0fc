/*
 * Hosts a browser-based single-page app inside a desktop window, controls access through a licence
 * or a trial, serves the page from an in-memory virtual origin, and answers the page's
 * request/response messages. The constructor builds the window and a demo bar that a 30-second
 * timer refreshes. Initialize runs when the window is first shown: it checks access, creates the
 * WebView2 environment, restricts the browser, injects a boot object and navigates. HandleMessage
 * runs one action per message, and Reply sends the result back under the same id. OnClosing
 * cancels the first close, saves the page's backup, may prepare an update, then closes again; the
 * flags ready, closing and allowClose coordinate these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace TaltaTra
{
    /// <summary>
    /// Main window that owns the browser control and the licence and trial state. That state is
    /// re-read from disk through RefreshAccess before any gated action, so it is not cached for the
    /// life of the window.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Virtual host that is never fetched from the network: requests under it are filtered to
        /// AppResources, and AppUrl is the only address that navigation and message handling
        /// accept.
        /// </summary>
        private const string Origin = "https://taltatra.local";
        private const string AppUrl = Origin + "/app.html";
        private readonly DesktopStorage storage;
        private readonly string device;
        /// <summary>
        /// Null whenever no verified licence for this version exists. RefreshAccess clears and
        /// refills it each time, so any other code reads it as "licensed right now".
        /// </summary>
        private LicenseInfo license;
        private readonly PasswordProtection protection;
        private readonly UpdateCoordinator updates;
        private SettingsForm settingsDialog;
        private readonly WebView2 browser = new WebView2();
        /// <summary>
        /// ready becomes true after the first successful navigation. closing is true while shutdown
        /// is running and blocks timer work and new actions. allowClose lets the final Close pass
        /// through OnClosing.
        /// </summary>
        private bool ready, closing, allowClose;
        /// <summary>
        /// Fires every 30000 ms (30 s) to re-check access, so an expiring trial or a newly imported
        /// licence shows up without a restart.
        /// </summary>
        private readonly Timer demoTimer = new Timer { Interval = 30000 };
        private readonly Label demoLabel = new Label { AutoSize = true, Margin = new Padding(8, 10, 12, 0) };
        private readonly FlowLayoutPanel demoBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(255, 242, 204) };
        private TrialStatus trialStatus;

        /// <summary>
        /// The password protection is optional; without one, a default is built on the storage
        /// root. The update callback closes the settings dialog first, then this window through the
        /// normal OnClosing path.
        /// </summary>
        internal MainForm(DesktopStorage data, string code, LicenseInfo info, PasswordProtection password = null)
        {
            storage = data;
            device = code;
            license = info;
            protection = password ?? new PasswordProtection(data.Root);
            updates = new UpdateCoordinator(storage, this, delegate
            {
                if (settingsDialog != null && !settingsDialog.IsDisposed) settingsDialog.Close();
                Close();
            });
            Text = "TaltaTra Studio";
            Width = 1400;
            Height = 950;
            MinimumSize = new Size(980, 680);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F);
            // If icon extraction fails, the window keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            browser.Dock = DockStyle.Fill;
            Controls.Add(browser);
            var importLicense = new Button { Text = NativeText.S("Lizenz importieren", "Import licence", "Importer une licence", "Importa licenza"), AutoSize = true, Height = 32, Margin = new Padding(4) };
            importLicense.Click += delegate { ActivateLicense(); };
            demoBar.Controls.Add(demoLabel);
            demoBar.Controls.Add(importLicense);
            Controls.Add(demoBar);
            var feedback = new Button { Text = "Feedback", AutoSize = true, Height = 32, Margin = new Padding(4) };
            feedback.Click += delegate
            {
                using (var dialog = new FeedbackForm(storage.Root)) dialog.ShowDialog(this);
            };
            demoBar.Controls.Add(feedback);
            // Runs once before the timer starts so the bar is correct when the window first
            // appears.
            UpdateDemoBar();
            // The timer can tick before Initialize has created CoreWebView2, hence the null check.
            // The page is told true for demo mode when no licence is present.
            demoTimer.Tick += async (s, e) =>
            {
                if (closing) return;
                UpdateDemoBar();
                if (browser.CoreWebView2 != null)
                    await browser.CoreWebView2.ExecuteScriptAsync("window.setTaltaTraDemo(" + (license == null ? "true" : "false") + ");");
            };
            demoTimer.Start();
            Disposed += delegate { demoTimer.Dispose(); };
            // Browser setup is deferred until the window is shown. Startup failures are then
            // reported by Initialize's own message box and close.
            Shown += async delegate { await Initialize(); };
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Clears the licence, then re-verifies the licence file against the public key and this
        /// device code. A read or verification exception, or a licence that does not allow version
        /// "1.1.17", leaves license null. The trial is consulted only when there is no licence.
        /// Example: no licence file and an active trial gives license null, trialStatus set, and a
        /// return value of true.
        /// </summary>
        private bool RefreshAccess()
        {
            license = null;
            if (File.Exists(storage.LicensePath))
                try
                {
                    var row = LicenseCore.VerifyLicense(DesktopStorage.ReadText(storage.LicensePath, 16384), Program.PublicKey(), device);
                    if (row.CanUseVersion("1.1.17")) license = row;
                }
                catch { }
            trialStatus = license == null ? new TrialStore(storage.Root, device).Check(DateTime.UtcNow, false) : null;
            return license != null || (trialStatus != null && trialStatus.Active(DateTime.UtcNow));
        }
        private void UpdateDemoBar()
        {
            // Bar visibility follows the licence, not access. An expired trial therefore still
            // shows the bar with the expiry text and the import button, while the browser is
            // disabled.
            var allowed = RefreshAccess();
            demoBar.Visible = license == null;
            // The day count falls back to 0 if the trial store gave no status.
            demoLabel.Text = allowed ? NativeText.S("DEMO – verbleibende Tage: ", "DEMO – days remaining: ", "DÉMO – jours restants : ", "DEMO – giorni rimanenti: ") + (trialStatus == null ? 0 : trialStatus.DaysLeft(DateTime.UtcNow)) : NativeText.S("Demo abgelaufen – bitte Lizenz importieren.", "Demo expired – please import a licence.", "Démo expirée – importez une licence.", "Demo scaduta – importare una licenza.");
            browser.Enabled = allowed;
            Text = "TaltaTra Studio " + Program.Version + (license == null ? " – DEMO" : "");
        }
        /// <summary>
        /// This is async void because it is called from click handlers. Cancelling the dialog
        /// changes nothing. After OK, access is refreshed and the page leaves demo mode and
        /// rebuilds its previews and print area.
        /// </summary>
        private async void ActivateLicense()
        {
            using (var dialog = new ActivationForm(storage, device, false))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
            }
            UpdateDemoBar();
            if (browser.CoreWebView2 != null)
                await browser.CoreWebView2.ExecuteScriptAsync("window.setTaltaTraDemo(false); renderPreviews(); buildPrintArea();");
        }
        /// <summary>
        /// Callers rely on the exception reaching their catch blocks: Initialize turns it into a
        /// message box and close, and HandleMessage turns it into an error reply.
        /// </summary>
        private void RequireLicense()
        {
            if (!RefreshAccess())
                throw new InvalidOperationException(NativeText.S("Die 30-Tage-Demo ist abgelaufen oder gesperrt. Bitte eine gültige Lizenz importieren.", "The 30-day demo has expired or is blocked. Please import a valid licence.", "La démo de 30 jours a expiré ou est bloquée. Importez une licence valide.", "La demo di 30 giorni è scaduta o bloccata. Importare una licenza valida."));
        }
        private async Task Initialize()
        {
            try
            {
                RequireLicense();
                // The backup is loaded before the browser exists so it can be embedded in the boot
                // object.
                object offeredData = storage.LoadBackup();
                string browserRoot = Path.Combine(storage.Root, "WebView2");
                // The browser profile lives under the storage root, next to the application data.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, browserRoot);
                await browser.EnsureCoreWebView2Async(env);
                CoreWebView2 web = browser.CoreWebView2;
                web.Settings.AreDevToolsEnabled = false; web.Settings.AreDefaultContextMenusEnabled = false;
                web.Settings.AreBrowserAcceleratorKeysEnabled = false; web.Settings.IsStatusBarEnabled = false;
                web.Settings.IsPasswordAutosaveEnabled = false; web.Settings.IsGeneralAutofillEnabled = false;
                // Pop-ups, navigation to any URL other than the exact AppUrl (ordinal match),
                // permission prompts and downloads are all refused.
                web.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                web.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { if (!string.Equals(e.Uri, AppUrl, StringComparison.Ordinal)) e.Cancel = true; };
                web.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                web.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; e.Handled = true; };
                // Every request under the origin, of any resource type, is routed to
                // AppResources.OnResource.
                web.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
                var resources = new AppResources { Env = env };
                web.WebResourceRequested += resources.OnResource;
                web.WebMessageReceived += HandleMessage;
                Dictionary<string, object> boot = new Dictionary<string, object>();
                boot.Add("demo", license == null);
                boot.Add("backup", offeredData);
                boot.Add("version", Program.Version);
                boot.Add("language", UiText.Language);
                boot.Add("license", new Dictionary<string, object> { { "customer", license == null ? "DEMO" : license.Customer }, { "licenseId", license == null ? "" : license.LicenseId }, { "deviceCode", device } });
                boot.Add("oneDrive", storage.OneDriveStatus());
                // Registered before Navigate so that window.__TALTATRA_BOOT__ already exists when
                // the page's own scripts run.
                await web.AddScriptToExecuteOnDocumentCreatedAsync("window.__TALTATRA_BOOT__=" + Json.Stringify(boot) + ";");
                web.NavigationCompleted += async delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    // On a failed load ready stays false, so OnClosing will not try to save from
                    // the page.
                    if (!e.IsSuccess) { MessageBox.Show(UiText.T("app.loadFailed", e.WebErrorStatus), "TaltaTra Studio"); return; }
                    ready = true;
                    // After a 1800 ms delay, an automatic update check runs only if the window is
                    // still open, a licence is present and the update mode is not "manual".
                    await Task.Delay(1800);
                    if (!closing && !IsDisposed && license != null && storage.UpdateMode() != "manual") await updates.CheckAsync(false);
                };
                web.Navigate(AppUrl);
            }
            catch (Exception error)
            {
                // Any startup failure, including an expired trial from RequireLicense, ends here.
                // Because ready is still false, the Close goes straight through OnClosing.
                MessageBox.Show(UiText.T("app.startFailed", UiText.T(error.Message)), "TaltaTra Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                closing = true; Close();
            }
        }

        /// <summary>
        /// Protocol: the page posts {id, action, payload} and always gets back {id, result, error}.
        /// Messages from any other source, or with no usable id, are dropped without a reply,
        /// because there is no id to answer.
        /// </summary>
        private async void HandleMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string id = null;
            if (!string.Equals(e.Source, AppUrl, StringComparison.Ordinal)) return;
            try
            {
                // The message size is bounded at 8200000 during parsing.
                Dictionary<string, object> envelope = Json.ParseObject(e.WebMessageAsJson, 8200000);
                object value;
                // The id must be 1 to 100 letters, digits, underscores or hyphens. Example:
                // "req_42" passes; "" or "a b" is dropped silently.
                if (!envelope.TryGetValue("id", out value) || (id = value as string) == null || !Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,100}$")) return;
                if (!envelope.TryGetValue("action", out value) || !(value is string)) throw new InvalidDataException("Ungültiger Programmaufruf.");
                // During shutdown, every action is answered with an error instead of being run.
                if (closing) { Reply(id, null, NativeText.S("Das Programm wird geschlossen.", "The application is closing.", "L’application se ferme.", "L’applicazione si sta chiudendo.")); return; }
                string action = (string)value;
                object payload;
                envelope.TryGetValue("payload", out payload);
                // These four actions work without access, so a user whose demo has expired can
                // still save, export, activate from the about page, and send feedback.
                if (action != "state.save" && action != "backup.export" && action != "about" && action != "feedback") RequireLicense();
                object result = null;
                switch(action)
                {
                    case "feedback":
                        using (var dialog = new FeedbackForm(storage.Root)) dialog.ShowDialog(this);
                        result = true;
                        break;
                    case "about":
                        // When unlicensed, "about" opens licence activation instead.
                        if (license == null) ActivateLicense(); else ShowAbout();
                        result = true;
                        break;
                    case "settings.open":
                        ShowSettings();
                        result = true;
                        break;
                    case "settings.language":
                        Dictionary<string, object> languagePayload = payload as Dictionary<string, object>;
                        object rawLanguage;
                        // The payload must be an object whose "language" is one of de, en, fr or
                        // it. Anything else becomes an error reply.
                        if (languagePayload == null || !languagePayload.TryGetValue("language", out rawLanguage) || !(rawLanguage is string)) throw new InvalidDataException("Missing language.");
                        string language = (string)rawLanguage;
                        if (language != "de" && language != "en" && language != "fr" && language != "it") throw new InvalidDataException("Unsupported language.");
                        // The language is persisted first, then applied to the native texts and
                        // update messages, and then mirrored into an open settings dialog.
                        storage.SetLanguage(language); UiText.Language = language; updates.RefreshLanguage();
                        if (settingsDialog != null && !settingsDialog.IsDisposed) settingsDialog.SyncLanguage();
                        result = new Dictionary<string, object> { { "language", language } };
                        break;
                    case "state.save":
                        if (!closing) storage.SaveBackup(payload);
                        result = new Dictionary<string, object> { { "saved", true } };
                        break;
                    case "backup.export":
                    {
                        // The payload is validated before the dialog opens, so bad data fails
                        // without asking the user. If the user cancels, result stays null.
                        Dictionary<string, object> backup = DesktopStorage.CheckBackup(payload);
                        using (var dialog = new SaveFileDialog()) {
                        dialog.Filter = UiText.T("TaltaTra-Sicherung (*.json)|*.json");
                        // The suggested file name carries the local date in yyyy-MM-dd form.
                        dialog.FileName = "TaltaTra-Sicherung-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json";
                        dialog.OverwritePrompt = true;
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                        {
                            DesktopStorage.AtomicWrite(dialog.FileName, Json.Stringify(backup), true);
                            result = new Dictionary<string, object> { { "saved", true }, { "name", Path.GetFileName(dialog.FileName) } };
                        } }
                        break;
                    }
                    case "backup.import":
                        // Always shows the open dialog and does not link the chosen file.
                        result = ChooseBackup(null, false);
                        break;
                    case "onedrive.choose":
                    {
                        // The starting folder is the linked file's folder if one is set, otherwise
                        // the OneDrive environment folder if it exists, otherwise the dialog
                        // default. The file is written before the path is recorded, so a failed
                        // write links nothing.
                        Dictionary<string, object> backup = DesktopStorage.CheckBackup(payload);
                        string current = storage.OneDrivePath();
                        string oneDriveRoot = Environment.GetEnvironmentVariable("OneDrive");
                        using (var dialog = new SaveFileDialog())
                        {
                        dialog.Filter = UiText.T("TaltaTra-Sicherung (*.json)|*.json");
                        dialog.FileName = string.IsNullOrEmpty(current) ? "TaltaTra-Daten.json" : Path.GetFileName(current);
                        dialog.OverwritePrompt = true;
                        if (!string.IsNullOrEmpty(current)) dialog.InitialDirectory = Path.GetDirectoryName(current);
                        else if (!string.IsNullOrEmpty(oneDriveRoot) && Directory.Exists(oneDriveRoot)) dialog.InitialDirectory = oneDriveRoot;
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                        {
                            DesktopStorage.AtomicWrite(dialog.FileName, Json.Stringify(backup), true);
                            storage.SetOneDrivePath(dialog.FileName);
                            result = storage.OneDriveStatus();
                        } }
                        break;
                    }
                    case "onedrive.save":
                    {
                        string path = storage.OneDrivePath();
                        // Saving requires a file to have been linked through onedrive.choose or
                        // onedrive.open.
                        if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("Bitte zuerst eine OneDrive-Datei festlegen.");
                        DesktopStorage.AtomicWrite(path, Json.Stringify(DesktopStorage.CheckBackup(payload)), true);
                        result = storage.OneDriveStatus();
                        break;
                    }
                    case "onedrive.open":
                        // If a file is linked, it is read directly with no dialog. Otherwise the
                        // user picks a file, which then becomes the linked one.
                        result = ChooseBackup(storage.OneDrivePath(), true);
                        break;
                    case "onedrive.status":
                        result = storage.OneDriveStatus();
                        break;
                    case "print":
                    {
                        // A cancelled printer choice returns {cancelled: true}, not an error.
                        // Access is checked again after the printer dialog closes, before anything
                        // is rendered.
                        PrintJob job = PrintJob.Parse(payload);
                        if (!job.ChoosePrinter(this)) { result = new Dictionary<string, object> { { "cancelled", true } }; break; }
                        RequireLicense();
                        // The script rebuilds the print area and fails if any element is marked
                        // data-fit-overflow="true". ExecuteScriptAsync returns the object as JSON,
                        // which is parsed with a 10000 limit.
                        string stateJson = await browser.CoreWebView2.ExecuteScriptAsync("(()=>{try{window.setTaltaTraDemo(" + (license == null ? "true" : "false") + ");buildPrintArea();if(printArea.querySelector('[data-fit-overflow=\"true\"]'))throw new Error('Text overflow');return {ok:true};}catch(e){return {ok:false,error:e.message};}})()");
                        Dictionary<string, object> printState = Json.ParseObject(stateJson, 10000);
                        // Printing continues only if "ok" is exactly true. Otherwise the page's
                        // error message, or a generic one, becomes the reply error.
                        if (!printState.ContainsKey("ok") || !object.Equals(printState["ok"], true)) throw new InvalidDataException(printState.ContainsKey("error") ? Convert.ToString(printState["error"]) : "Print preparation failed.");
                        var status = await browser.CoreWebView2.PrintAsync(job.Settings(browser.CoreWebView2.Environment));
                        // Any print status other than Succeeded becomes an error that names the
                        // status.
                        if (status != CoreWebView2PrintStatus.Succeeded) throw new InvalidOperationException(NativeText.S("Druckauftrag fehlgeschlagen: ", "Print job failed: ", "Échec de l’impression : ", "Stampa non riuscita: ") + status);
                        result = new Dictionary<string, object> { { "printed", true }, { "printerName", job.Printer } };
                        break;
                    }
                    default:
                        throw new InvalidOperationException("Dieser Programmaufruf wird nicht unterstützt.");
                }
                // A null result with no error means the user cancelled, for example an export
                // dialog closed without saving.
                Reply(id, result, null);
            }
            catch (Exception error) { if (id != null) Reply(id, null, UiText.T(error.Message)); }
        }
        /// <summary>
        /// Returns the parsed backup, or null if the dialog is cancelled. Both the read and the
        /// parse are limited to 8000000. link records a chosen file as the OneDrive path; a path
        /// passed in through existing is read without a dialog and not re-linked.
        /// </summary>
        private object ChooseBackup(string existing, bool link)
        {
            if (!string.IsNullOrEmpty(existing)) return Json.ParseObject(DesktopStorage.ReadText(existing, 8000000), 8000000);
            using (var dialog = new OpenFileDialog { Filter = UiText.T("TaltaTra-Sicherung (*.json)|*.json|Alle Dateien (*.*)|*.*"), CheckFileExists = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                Dictionary<string, object> result = Json.ParseObject(DesktopStorage.ReadText(dialog.FileName, 8000000), 8000000);
                if (link) storage.SetOneDrivePath(dialog.FileName);
                return result;
            }
        }
        /// <summary>
        /// Skipped once the form is disposed or the browser was never created. The page matches the
        /// reply to its request by id.
        /// </summary>
        private void Reply(string id, object result, string error)
        {
            if (browser.CoreWebView2 != null && !IsDisposed)
                browser.CoreWebView2.PostWebMessageAsJson(Json.Stringify(new Dictionary<string, object> { { "id", id }, { "result", result }, { "error", error } }));
        }
        /// <summary>
        /// Reads license.Customer and license.LicenseId, so it needs a licence. RequireLicense
        /// refreshes it first, and the "about" action calls this method only when a licence exists.
        /// </summary>
        private void ShowAbout()
        {
            RequireLicense();
            using (var dialog = new Form { Text = UiText.T("menu.about"), ClientSize = new Size(660, 530), Font = new Font("Segoe UI", 10F), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
            {
                var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = SystemColors.Control, Location = new Point(25, 22), Size = new Size(610, 415), Text = "TaltaTra Studio " + Program.Version + "\r\n" + UiText.T("about.active") + "\r\n\r\n" + UiText.T("about.customer") + " " + license.Customer + "\r\n" + UiText.T("about.licenseId") + " " + license.LicenseId + "\r\n" + UiText.T("about.device") + " " + device + "\r\n\r\n" + UiText.T("about.provider") + "\r\n" + Program.Provider.Replace("\n", "\r\n") + "\r\n\r\n" + UiText.T("about.folder") + "\r\n" + storage.Root + "\r\n\r\n" + UiText.T("about.sources") + "\r\n" + UiText.T("about.notices") };
                var close = new Button { Text = "Schliessen", Location = new Point(505, 465), Size = new Size(128, 36), DialogResult = DialogResult.OK };
                var order = new Button { Text = LicenseOrder.Caption, Name = "orderLicense", Location = new Point(25, 465), Size = new Size(250, 36) };
                order.Click += delegate { LicenseOrder.Open(dialog, device); };
                var transfer = new Button { Text = LicenseTransfer.Caption, Name = "transferLicense", Location = new Point(25, 420), Size = new Size(350, 36) };
                transfer.Click += delegate { LicenseTransfer.Open(dialog, device, license); };
                // Shortens the text box from 415 to 385 so it ends at 22 + 385 = 407, above the
                // transfer button at y = 420; at 415 it would reach 437 and overlap the button.
                text.Height = 385;
                dialog.Controls.Add(transfer); dialog.Controls.Add(order); dialog.Controls.Add(text); dialog.Controls.Add(close); dialog.AcceptButton = close;
                // Translation runs after all controls have been added to the dialog.
                UiText.TranslateForm(dialog);
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Keeps at most one modeless settings window: a second request brings the existing one to
        /// the front. The callback pushes language changes into the page, and LockApplication is
        /// passed in as the lock action.
        /// </summary>
        private void ShowSettings()
        {
            if (settingsDialog != null && !settingsDialog.IsDisposed)
            {
                settingsDialog.Activate();
                return;
            }
            settingsDialog = new SettingsForm(storage, protection, updates, async delegate(string language)
            {
                if (browser.CoreWebView2 != null)
                    await browser.CoreWebView2.ExecuteScriptAsync("window.TaltaTraI18n && window.TaltaTraI18n.setLanguage(" + Json.Stringify(language) + ");");
            }, LockApplication);
            settingsDialog.Show(this);
        }
        /// <summary>
        /// Does nothing unless password protection is enabled. The window is hidden while Lock
        /// runs; it is shown again on success, and a failed lock closes the application through
        /// OnClosing.
        /// </summary>
        private void LockApplication()
        {
            if (!protection.Enabled) return;
            Hide();
            if (protection.Lock(null)) { Show(); Activate(); }
            else Close();
        }

        /// <summary>
        /// Two-pass close: the first call cancels the close, saves, then calls Close again with
        /// allowClose set, and that second call passes straight through.
        /// </summary>
        private async void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Before the page has loaded successfully there is nothing to save, so the window
            // closes directly.
            if (allowClose || !ready) return;
            e.Cancel = true;
            // Further close requests while the save is running are cancelled and ignored.
            if (closing) return;
            closing = true;
            browser.Enabled = false;
            if (settingsDialog != null && !settingsDialog.IsDisposed) settingsDialog.Enabled = false;
            updates.BeginClosing();
            try
            {
                // The page returns its backup as a JSON string, and only when both of its flags
                // are set. ParseValue unwraps the script result to that string, which is then
                // parsed as an object.
                string stateJson = await browser.CoreWebView2.ExecuteScriptAsync("window.__TALTATRA_READY__ && window.__TALTATRA_CAN_SAVE__ ? JSON.stringify(buildBackupPayload()) : null");
                string state = Json.ParseValue(stateJson, 16000000) as string;
                // If the page could not supply state and an update is queued, closing is stopped,
                // because the update would otherwise run without a fresh backup.
                if (state != null) storage.SaveBackup(Json.ParseObject(state, 8000000));
                else if (updates.InstallOnExit) throw new InvalidDataException("Data recovery is required before updating.");
                // The update runner is prepared only after the save has succeeded.
                if (updates.InstallOnExit) await updates.PrepareRunnerAsync();
            }
            catch (Exception error)
            {
                storage.LogError("Close/update", error);
                string question = NativeText.S("Die letzten Änderungen oder die Updatesicherung konnten nicht gespeichert werden. Es wird kein Update installiert. Trotzdem schliessen?", "The latest changes or the update backup could not be saved. No update will be installed. Close anyway?", "Les dernières modifications ou la sauvegarde de mise à jour n’ont pas pu être enregistrées. Aucune mise à jour ne sera installée. Fermer quand même ?", "Impossibile salvare le ultime modifiche o il backup per l’aggiornamento. Non verrà installato alcun aggiornamento. Chiudere comunque?");
                // Answering No restores the window, the settings dialog and the update checks, and
                // leaves the application open. Answering Yes drops the pending update and closes
                // without saving.
                if (MessageBox.Show(this, question, "TaltaTra Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    closing = false; browser.Enabled = true;
                    if (settingsDialog != null && !settingsDialog.IsDisposed) settingsDialog.Enabled = true;
                    updates.ResumeAfterCancelledClose();
                    return;
                }
                updates.CancelPending();
            }
            updates.StopChecking();
            if (settingsDialog != null && !settingsDialog.IsDisposed) settingsDialog.Close();
            // Set just before Close so the re-entered OnClosing returns immediately and the window
            // actually closes.
            allowClose = true;
            Close();
        }

        /// <summary>
        /// Serves the app from memory. The exact AppUrl gets the embedded HTML with a 200 response;
        /// every other URL under the origin gets an empty 404. Env must be set before the handler
        /// is attached, because responses are created from it.
        /// </summary>
        private sealed class AppResources
        {
            public CoreWebView2Environment Env;

            public void OnResource(object sender, CoreWebView2WebResourceRequestedEventArgs e)
            {
                if (string.Equals(e.Request.Uri, AppUrl, StringComparison.Ordinal))
                {
                    // The headers disable caching and limit the page to inline scripts and styles,
                    // data: images and connections to raw.githubusercontent.com. Frames, forms,
                    // plugins and base-URL changes are not allowed.
                    string headers = "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src data:; connect-src https://raw.githubusercontent.com; base-uri 'none'; frame-src 'none'; form-action 'none'; object-src 'none'";
                    // A new stream is created for each request, so every navigation gets a fresh
                    // copy of the HTML bytes.
                    e.Response = Env.CreateWebResourceResponse(new MemoryStream(Program.AppHtml()), 200, "OK", headers);
                    return;
                }
                e.Response = Env.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "Content-Type: text/plain");
            }
        }
    }
}
