/*
 * Runs the update flow. It checks a configured feed or imports an offline package, keeps one
 * verified, staged update pending, and launches a separate updater process to install it. Each
 * async operation captures the generation counter and rechecks it after every await or dialog.
 * CancelPending, BeginClosing and StopChecking bump that counter and cancel the shared token, so
 * results that arrive late are discarded instead of adopted. The busy flag allows one check or
 * import at a time. Pending, PendingAutomatic and InstallOnExit together decide what
 * PrepareRunnerAsync does, and Discard deletes staged files whenever a pending update is replaced
 * or dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaltaTra
{
    /// <summary>
    /// Holds at most one pending update and decides whether it is installed when the application
    /// exits.
    /// </summary>
    internal sealed class UpdateCoordinator
    {
        readonly DesktopStorage storage;
        readonly IWin32Window owner;
        readonly Action requestClose;
        readonly UpdateService service;
        /// <summary>
        /// CancelPending and ResumeAfterCancelledClose replace this after a cancel. BeginClosing
        /// and StopChecking leave it cancelled.
        /// </summary>
        CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Incremented by every cancelling path. An operation that captured an older value treats
        /// its results as stale: a download started at 3 that finishes after CancelPending raised
        /// it to 4 is discarded.
        /// </summary>
        int generation;
        /// <summary>
        /// Prevents CheckAsync and ImportAsync from overlapping. Their finally blocks clear it on
        /// success, error and cancellation alike.
        /// </summary>
        bool busy;
        /// <summary>
        /// Blocks new operations and makes IsCurrent false for running ones.
        /// </summary>
        bool closing;
        /// <summary>
        /// Stored as a function, not a string, so Status is rebuilt in the active UI language each
        /// time it is read.
        /// </summary>
        Func<string> statusText = () => "";
        internal event Action StatusChanged;
        /// <summary>
        /// The verified, staged update, or null when there is none.
        /// </summary>
        internal PreparedUpdate Pending { get; private set; }
        /// <summary>
        /// True only for an update taken by the silent automatic path. ModeChanged and
        /// PrepareRunnerAsync revoke such an update once the mode is no longer "auto".
        /// </summary>
        internal bool PendingAutomatic { get; private set; }
        /// <summary>
        /// PrepareRunnerAsync launches the updater only when this is set. Without it, Pending just
        /// stays staged.
        /// </summary>
        internal bool InstallOnExit { get; private set; }
        internal string Status { get { return statusText(); } }

        internal UpdateCoordinator(DesktopStorage data, IWin32Window window, Action close)
        {
            storage = data;
            owner = window;
            requestClose = close;
            // Uses the same staging folder that Discard recomputes. Discard refuses to delete
            // anything outside it.
            service = new UpdateService(Program.PublicKey(), Path.Combine(data.UpdatesRoot, "Staging"));
        }

        void SetStatus(Func<string> text)
        {
            statusText = text;
            // Listeners are notified immediately after the status source is swapped.
            RefreshLanguage();
        }

        internal void RefreshLanguage()
        {
            // Listeners re-read Status, which re-evaluates the stored function in the language
            // that is now active.
            if (StatusChanged != null) StatusChanged();
        }

        LicenseInfo CurrentLicense()
        {
            // Read fresh on each call, so a licence saved by ImportLicense counts at the next
            // entitlement check.
            return LicenseCore.VerifyLicense(DesktopStorage.ReadText(storage.LicensePath, 16 * 1024), Program.PublicKey(), DesktopStorage.DeviceCode());
        }

        /// <summary>
        /// When manual is true, the user gets feedback for a missing feed and for errors, and the
        /// automatic install and the once-per-version notice suppression are bypassed.
        /// </summary>
        internal async Task CheckAsync(bool manual)
        {
            if (busy || closing) return;
            string feed = storage.UpdateFeed();
            // A missing feed is silent for background checks.
            if (string.IsNullOrWhiteSpace(feed)) { if (manual) SetStatus(() => UiText.T("update.notConfigured")); return; }
            busy = true;
            // Captured before the first await so that any cancel during the await is detectable
            // afterwards.
            int operation = generation;
            try
            {
                SetStatus(() => UiText.T("update.checking"));
                VerifiedUpdate update = await service.CheckAsync(feed, cancellation.Token);
                if (!IsCurrent(operation)) return;
                if (!update.IsNewerThan(Program.Version)) { SetStatus(() => UiText.T("update.current")); return; }
                SetStatus(() => UiText.T("update.available", update.Version));

                // Silent path: a background check in "auto" mode downloads free updates the
                // current licence covers, without asking.
                if (!manual && storage.UpdateMode() == "auto" && !update.Paid && update.CanInstall(CurrentLicense()))
                {
                    PreparedUpdate prepared = await service.DownloadAsync(update, cancellation.Token, null);
                    if (!IsCurrent(operation)) { Discard(prepared); return; }
                    ReplacePending(prepared);
                    PendingAutomatic = true;
                    // The mode is read again because it may have changed while the download was
                    // awaited.
                    InstallOnExit = storage.UpdateMode() == "auto";
                    ReadyStatus();
                    return;
                }
                // Background checks announce each version once. If lastUpdateNotice already equals
                // "1.2.0", no dialog appears for 1.2.0 again. Manual checks always show it.
                if (!manual && storage.Preference("lastUpdateNotice", "") == update.Version) return;
                storage.SavePreference("lastUpdateNotice", update.Version);
                // Entitled shows its own message and may offer a purchase, so a false result
                // simply ends here.
                if (!Entitled(update, true)) return;
                string notes = Notes(update);
                string prompt = NativeText.S("Update {0} herunterladen und installieren?", "Download and install update {0}?", "Télécharger et installer la mise à jour {0} ?", "Scaricare e installare l’aggiornamento {0}?");
                // IsCurrent is checked again after the modal dialog, because closing may have
                // begun while it was open.
                if (MessageBox.Show(owner, string.Format(prompt, update.Version) + "\n\n" + notes, "TaltaTra Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes || !IsCurrent(operation)) return;
                PreparedUpdate downloaded = await service.DownloadAsync(update, cancellation.Token, null);
                if (!IsCurrent(operation)) { Discard(downloaded); return; }
                ReplacePending(downloaded);
                PendingAutomatic = false;
                InstallOnExit = true;
                ReadyStatus();
                // Accepting the prompt closes the application at once. InstallOnExit lets
                // PrepareRunnerAsync pick the update up.
                requestClose();
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Errors from an abandoned operation are dropped. Others are logged, and only
                // manual checks show a dialog.
                if (!IsCurrent(operation)) return;
                storage.LogError("Update check/download", e);
                SetStatus(() => NativeText.Error);
                if (manual) MessageBox.Show(owner, Status, "TaltaTra Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { busy = false; }
        }

        static string Notes(VerifiedUpdate update)
        {
            string notes;
            // Falls back to the "de" entry when the active language has no notes.
            return update.ReleaseNotes.TryGetValue(UiText.Language, out notes) ? notes : update.ReleaseNotes["de"];
        }

        /// <summary>
        /// Returns true when the current licence allows installation. Otherwise it explains why and
        /// returns false. With offerPurchase and a PurchaseUrl, it asks whether to open that URL
        /// through the shell; otherwise it shows an OK box.
        /// </summary>
        bool Entitled(VerifiedUpdate update, bool offerPurchase)
        {
            if (update.CanInstall(CurrentLicense())) return true;
            string message = NativeText.S(
                "Diese Hauptversion benötigt eine passende Upgrade-Lizenz. Deine bisherige Version bleibt nutzbar.",
                "This major version requires an upgrade licence. Your current version remains available.",
                "Cette version majeure nécessite une licence de mise à niveau. Votre version actuelle reste utilisable.",
                "Questa versione principale richiede una licenza di aggiornamento. La versione attuale rimane utilizzabile.");
            if (offerPurchase && !string.IsNullOrEmpty(update.PurchaseUrl))
            {
                message += "\n\n" + NativeText.S("Kaufangebot im Browser öffnen?", "Open the purchase offer in your browser?", "Ouvrir l’offre d’achat dans le navigateur ?", "Aprire l’offerta di acquisto nel browser?");
                if (MessageBox.Show(owner, message, "TaltaTra Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo(update.PurchaseUrl) { UseShellExecute = true });
            }
            else
                MessageBox.Show(owner, message, "TaltaTra Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Offline import: a verified package is staged with InstallOnExit false, and the user then
        /// chooses whether to install immediately.
        /// </summary>
        internal async Task ImportAsync()
        {
            if (busy || closing) return;
            busy = true;
            int operation = generation;
            try
            {
                using (var dialog = new OpenFileDialog { Filter = "TaltaTra Update (*.ttupdate)|*.ttupdate", CheckFileExists = true })
                {
                    if (dialog.ShowDialog(owner) != DialogResult.OK || !IsCurrent(operation)) return;
                    SetStatus(() => NativeText.S("Updatepaket wird geprüft …", "Verifying update package …", "Vérification du paquet de mise à jour…", "Verifica del pacchetto di aggiornamento…"));
                    string path = dialog.FileName;
                    // Package verification runs on the thread pool instead of the calling thread.
                    PreparedUpdate prepared = await Task.Run(delegate { return service.ImportPackage(path); });
                    if (!IsCurrent(operation)) { Discard(prepared); return; }
                    // Every rejected package is discarded so its staged files do not linger.
                    if (!prepared.Update.IsNewerThan(Program.Version)) { Discard(prepared); SetStatus(() => UiText.T("update.current")); return; }
                    if (!Entitled(prepared.Update, true) || !IsCurrent(operation)) { Discard(prepared); return; }
                    ReplacePending(prepared);
                    PendingAutomatic = false;
                    // If the user declines below, the update stays staged and ReadyStatus points
                    // to Install now.
                    InstallOnExit = false;
                    ReadyStatus();
                    if (MessageBox.Show(owner, NativeText.S("Das geprüfte Update jetzt installieren? Das Programm wird dazu geschlossen.", "Install the verified update now? The application will close.", "Installer maintenant la mise à jour vérifiée ? L’application va se fermer.", "Installare ora l’aggiornamento verificato? L’applicazione verrà chiusa."), "TaltaTra Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes && IsCurrent(operation))
                    {
                        InstallOnExit = true;
                        requestClose();
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                if (!IsCurrent(operation)) return;
                storage.LogError("Offline update", e);
                SetStatus(() => NativeText.Error);
                // Import is always user-initiated, so errors are always shown.
                MessageBox.Show(owner, Status, "TaltaTra Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { busy = false; }
        }

        void ReadyStatus()
        {
            if (InstallOnExit)
            {
                // The version is copied into a local so the status function never reads Pending
                // later, after CancelPending may have set it to null.
                string version = Pending.Update.Version;
                SetStatus(() => NativeText.S("Update ", "Update ", "Mise à jour ", "Aggiornamento ") + version + NativeText.S(" ist geprüft und wird beim Beenden installiert.", " is verified and will be installed when you exit.", " vérifiée : elle sera installée à la fermeture.", " verificato: verrà installato alla chiusura."));
            }
            else SetStatus(() => NativeText.S("Geprüftes Update bereit. Wähle «Jetzt installieren», um es zu installieren.", "Verified update ready. Choose Install now to install it.", "Mise à jour vérifiée disponible. Choisissez Installer maintenant pour l’installer.", "Aggiornamento verificato disponibile. Seleziona Installa ora per installarlo."));
        }

        internal void InstallPending()
        {
            // Clearing PendingAutomatic stops a later mode change from revoking this install.
            // Passing false shows only an OK message if the licence no longer covers the update.
            if (!closing && Pending != null && Entitled(Pending.Update, false)) { InstallOnExit = true; PendingAutomatic = false; requestClose(); }
        }

        internal void CancelPending()
        {
            // Bumping the generation and cancelling come before the new source is made, so
            // in-flight operations see both the stale generation and the cancelled token. Later
            // operations get a fresh token.
            generation++;
            cancellation.Cancel();
            cancellation = new CancellationTokenSource();
            Discard(Pending);
            Pending = null;
            PendingAutomatic = false;
            InstallOnExit = false;
            SetStatus(() => NativeText.S("Vorgemerktes Update verworfen.", "Pending update discarded.", "Mise à jour en attente annulée.", "Aggiornamento in attesa annullato."));
        }

        bool IsCurrent(int operation)
        {
            return !closing && operation == generation;
        }

        /// <summary>
        /// Leaves the token cancelled. If the close is aborted, ResumeAfterCancelledClose must run,
        /// or every later operation is refused. The generation stays raised, so operations from
        /// before the close attempt remain stale.
        /// </summary>
        internal void BeginClosing()
        {
            closing = true;
            generation++;
            cancellation.Cancel();
        }

        internal void ResumeAfterCancelledClose()
        {
            closing = false;
            cancellation = new CancellationTokenSource();
        }

        /// <summary>
        /// Same effect as BeginClosing, with no matching resume of its own.
        /// </summary>
        internal void StopChecking()
        {
            closing = true;
            generation++;
            cancellation.Cancel();
        }

        internal void ModeChanged()
        {
            // Only an automatically taken update is revoked. Its files stay staged and the status
            // switches to the Install now prompt.
            if (PendingAutomatic && storage.UpdateMode() != "auto") { InstallOnExit = false; if (Pending != null) ReadyStatus(); }
        }

        void ReplacePending(PreparedUpdate prepared)
        {
            // ReferenceEquals keeps the files of the update being adopted from being deleted when
            // the same object is set again.
            if (!ReferenceEquals(Pending, prepared)) Discard(Pending);
            Pending = prepared;
        }

        /// <summary>
        /// Deletes only the installer and manifest, and only when both sit in one direct subfolder
        /// of the staging root.
        /// </summary>
        void Discard(PreparedUpdate prepared)
        {
            if (prepared == null) return;
            try
            {
                // The trailing separator keeps a sibling such as "Staging2" from matching the
                // "Staging" prefix.
                string root = Path.GetFullPath(Path.Combine(storage.UpdatesRoot, "Staging")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string directory = Path.GetDirectoryName(Path.GetFullPath(prepared.InstallerPath));
                // Root "C:\U\Staging\" and installer "C:\U\Staging\abc\setup.exe" give directory
                // "C:\U\Staging\abc". Its parent plus the separator equals root, so it passes. A
                // deeper "Staging\abc\x" folder is refused.
                if (!directory.StartsWith(root, StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(directory) + Path.DirectorySeparatorChar != root) return;
                // A junction or symbolic link at the folder or the root stops deletion, so links
                // are never followed.
                if ((Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) || (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)) return;
                foreach (string file in new[] { prepared.InstallerPath, prepared.ManifestPath })
                {
                    string full = Path.GetFullPath(file);
                    // The first file outside that folder ends the whole discard without touching
                    // the rest.
                    if (Path.GetDirectoryName(full) != directory) return;
                    if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) == 0) File.Delete(full);
                }
                // The non-recursive delete runs only on an empty folder, so unexpected leftovers
                // keep it.
                if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory, false);
            }
            catch (Exception e) { storage.LogError("Discard update cache", e); }
        }

        internal void ImportLicense()
        {
            if (closing) return;
            // Nothing is saved unless the file verifies against the public key and this device
            // code.
            using (var dialog = new OpenFileDialog { Filter = "TaltaTra Licence (*.ttlicense)|*.ttlicense", CheckFileExists = true })
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK || closing) return;
                try
                {
                    string text = DesktopStorage.ReadText(dialog.FileName, 16 * 1024);
                    LicenseInfo info = LicenseCore.VerifyLicense(text, Program.PublicKey(), DesktopStorage.DeviceCode());
                    // A licence that does not cover version "1.1.17" is rejected before anything
                    // is written.
                    if (!LicenseCore.CanUseVersion(info, "1.1.17")) throw new InvalidDataException("Licence does not cover this version.");
                    DesktopStorage.AtomicWrite(storage.LicensePath, text, true);
                    SetStatus(() => NativeText.S("Lizenz erfolgreich übernommen.", "Licence imported successfully.", "Licence importée avec succès.", "Licenza importata correttamente."));
                }
                catch (Exception e)
                {
                    storage.LogError("Upgrade licence", e);
                    MessageBox.Show(owner, NativeText.Error, "TaltaTra Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Returns the path of the started updater once it reports ready, or null when nothing is
        /// to be installed. It throws when any check fails.
        /// </summary>
        internal async Task<string> PrepareRunnerAsync()
        {
            if (Pending == null || !InstallOnExit) return null;
            // Revokes an automatic update whose mode changed after it was staged.
            if (PendingAutomatic && storage.UpdateMode() != "auto") { InstallOnExit = false; return null; }
            // The stored manifest JSON is verified again and the installer file is checked against
            // it. Changes since download, such as the licence or the paid flag, are caught before
            // anything launches.
            VerifiedUpdate verified = UpdateCore.VerifyManifest(Pending.ManifestJson, Program.PublicKey());
            if (!verified.IsNewerThan("1.1.17") || !verified.CanInstall(CurrentLicense()) || (PendingAutomatic && verified.Paid)) throw new InvalidDataException("Update entitlement changed.");
            UpdateCore.VerifyInstaller(verified, Pending.InstallerPath);
            string snapshotPath = storage.CreateUpdateSnapshot(verified.Version);
            // A new GUID folder for each run means the copy, which does not overwrite, cannot
            // collide.
            string helper = Path.Combine(storage.UpdatesRoot, "Runner", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(helper);
            string executable = Path.Combine(helper, "TaltaTraUpdater.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaltaTraUpdater.exe"), executable, false);
            var plan = new Dictionary<string, object>();
            plan.Add("schema", 1);
            plan.Add("sourceVersion", Program.Version);
            plan.Add("manifest", Pending.ManifestJson);
            plan.Add("installerPath", Pending.InstallerPath);
            plan.Add("snapshotPath", snapshotPath);
            Process current = Process.GetCurrentProcess();
            plan.Add("mainPid", current.Id);
            // The process id plus start time identify this process, since an id alone can be
            // reused by a later process.
            plan.Add("mainStartedUtc", current.StartTime.ToUniversalTime().ToString("o"));
            plan.Add("language", UiText.Language);
            plan.Add("automatic", PendingAutomatic);
            string planPath = Path.Combine(helper, "plan.json");
            DesktopStorage.AtomicWrite(planPath, Json.Stringify(plan), false);
            var start = new ProcessStartInfo(executable, "\"" + planPath + "\"") { UseShellExecute = false, CreateNoWindow = true };
            using (Process runner = Process.Start(start))
            try
            {
                string readyPath = Path.Combine(helper, "ready.json");
                // Polls for ready.json every 100 ms, up to 150 times, so about 15 seconds.
                for (int i = 0; i < 150; i++)
                {
                    if (File.Exists(readyPath))
                    {
                        Dictionary<string, object> ready = Json.ParseObject(DesktopStorage.ReadText(readyPath, 4096), 4096);
                        object ok, version;
                        // The response is accepted only if schema is 1, both process ids match,
                        // ready is true and the version equals the verified one.
                        if (!Json.NumberEquals(ready, "schema", 1) || !Json.NumberEquals(ready, "mainPid", current.Id) || !Json.NumberEquals(ready, "runnerPid", runner.Id) || !ready.TryGetValue("ready", out ok) || !(ok is bool) || !(bool)ok || !ready.TryGetValue("version", out version) || (string)version != verified.Version) throw new InvalidDataException("Invalid update readiness response.");
                        return executable;
                    }
                    if (runner.HasExited) throw new IOException("The update helper exited before it was ready.");
                    await Task.Delay(100);
                }
                throw new IOException("The update helper did not become ready in time.");
            }
            catch { DesktopStorage.AtomicWrite(Path.Combine(helper, "abandon.json"), "{\"abandoned\":true}", false); throw; }
        }
    }
}
