/*
 * Builds a modal settings window as a two-column TableLayoutPanel of captions, combo boxes, a text
 * box and rows of buttons. Every label and button keeps its German, English, French and Italian
 * texts in Tag, so Translate can relabel the whole grid in place when the language changes.
 * Language and update-mode selections are written to storage straight away and reported to the
 * update coordinator. The loading flag keeps those handlers from firing while the code itself
 * changes a selection. The update address is validated and saved only when checking for updates or
 * closing through the Close button. The status label mirrors the coordinator's StatusChanged event
 * until the form closes.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaltaTra
{
    internal sealed class SettingsForm : Form
    {
        private readonly DesktopStorage storage;
        private readonly PasswordProtection protection;
        private readonly UpdateCoordinator updates;
        /// <summary>
        /// Called with the new language code so the owner can relabel its own UI.
        /// </summary>
        private readonly Action<string> languageChanged;
        /// <summary>
        /// Called after this form closes, to lock the application.
        /// </summary>
        private readonly Action lockApp;
        private readonly ComboBox language = new ComboBox();
        private readonly ComboBox mode = new ComboBox();
        private readonly TextBox source = new TextBox();
        private readonly Label status = new Label();
        private readonly Label passwordStatus = new Label();
        private readonly TableLayoutPanel grid = new TableLayoutPanel();
        /// <summary>
        /// True while the code sets selections itself; the SelectedIndexChanged handlers return
        /// early so nothing is saved or re-announced.
        /// </summary>
        private bool loading;

        internal SettingsForm(DesktopStorage data, PasswordProtection password, UpdateCoordinator updater, Action<string> onLanguage, Action onLock)
        {
            storage = data;
            protection = password;
            updates = updater;
            languageChanged = onLanguage;
            lockApp = onLock;
            Font = new System.Drawing.Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(800, 670);
            MinimumSize = new System.Drawing.Size(700, 590);
            StartPosition = FormStartPosition.CenterParent;
            grid.Dock = DockStyle.Fill;
            grid.AutoScroll = true;
            grid.Padding = new Padding(20);
            grid.ColumnCount = 2;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            Controls.Add(grid);
            language.DropDownStyle = ComboBoxStyle.DropDownList;
            language.Items.AddRange(new object[] { "Deutsch", "English", "Français", "Italiano" });
            // The code array order must match the Items order; an unknown language gives -1, which
            // leaves nothing selected.
            language.SelectedIndex = Array.IndexOf(new string[] { "de", "en", "fr", "it" }, UiText.Language);
            Row(Label("Sprache", "Language", "Langue", "Lingua"), language);
            Full(Label("Die Sprache wird als Standard gespeichert, auch für spätere Updates.", "The language is saved as the default, including future updates.", "La langue est enregistrée par défaut, y compris pour les mises à jour.", "La lingua viene salvata come predefinita, anche per gli aggiornamenti futuri."));
            // The mode items are filled in RefreshLabels, so they can be rebuilt in the current
            // language.
            Row(Label("Programmupdates", "Application updates", "Mises à jour du logiciel", "Aggiornamenti del programma"), mode);
            mode.DropDownStyle = ComboBoxStyle.DropDownList;
            Row(Label("Updateadresse (HTTPS)", "Update address (HTTPS)", "Adresse des mises à jour (HTTPS)", "Indirizzo aggiornamenti (HTTPS)"), source);
            // Shows the stored feed address; edits are not persisted until SaveSource succeeds.
            source.Text = storage.UpdateFeed();
            Full(Label("Automatisch: kostenlose Updates werden beim Beenden installiert. Kostenpflichtige Hauptversionen benötigen deine Freigabe und eine passende Lizenz.", "Automatic mode installs free updates when you exit. Paid major upgrades require your approval and a suitable licence.", "Le mode automatique installe les mises à jour gratuites à la fermeture. Les versions majeures payantes nécessitent votre accord et une licence adaptée.", "La modalità automatica installa gli aggiornamenti gratuiti alla chiusura. Le versioni principali a pagamento richiedono conferma e una licenza adeguata."));
            FlowLayoutPanel updateRow = Flow();
            // An invalid address shows a message and skips the check entirely.
            Button(updateRow, "Jetzt prüfen", "Check now", "Vérifier maintenant", "Verifica ora", async () => {
                if (SaveSource()) await updates.CheckAsync(true);
            });
            Button(updateRow, "Updatepaket öffnen", "Open update package", "Ouvrir un paquet", "Apri pacchetto", () => updates.ImportAsync());
            // Synchronous actions return a completed task so every button goes through the same
            // async click wrapper.
            Button(updateRow, "Jetzt installieren", "Install now", "Installer maintenant", "Installa ora", () => { updates.InstallPending(); return Task.FromResult(0); });
            Button(updateRow, "Vormerkung entfernen", "Discard pending update", "Annuler la mise à jour", "Annulla aggiornamento", () => { updates.CancelPending(); return Task.FromResult(0); });
            Full(updateRow);
            FlowLayoutPanel licenceRow = Flow();
            Button(licenceRow, "Upgrade-Lizenz importieren", "Import upgrade licence", "Importer une licence", "Importa licenza upgrade", () => { updates.ImportLicense(); return Task.FromResult(0); });
            Full(licenceRow);
            status.AutoSize = true;
            status.MaximumSize = new System.Drawing.Size(720, 0);
            status.ForeColor = System.Drawing.Color.FromArgb(30, 72, 105);
            Full(status);
            Row(Label("Passwortschutz", "Password protection", "Protection par mot de passe", "Protezione con password"), passwordStatus);
            passwordStatus.AutoSize = true;
            Full(Label("Das Passwort sperrt den Programmzugang. Reisedateien und exportierte JSON-Sicherungen werden dadurch nicht verschlüsselt.", "The password locks access to the application. It does not encrypt travel files or exported JSON backups.", "Le mot de passe verrouille l’accès au logiciel. Les données et sauvegardes JSON exportées ne sont pas chiffrées.", "La password blocca l’accesso al programma. Non crittografa i dati di viaggio o i backup JSON esportati."));
            FlowLayoutPanel passwordRow = Flow();
            Button(passwordRow, "Passwort einrichten / ändern", "Set / change password", "Définir / modifier le mot de passe", "Imposta / cambia password", () => { protection.ChangePassword(this); RefreshLabels(); return Task.FromResult(0); });
            // Does nothing when no password is set; otherwise the form closes first and then the
            // app is locked.
            Button(passwordRow, "Jetzt sperren", "Lock now", "Verrouiller maintenant", "Blocca ora", () => { if (protection.Enabled) { Close(); lockApp(); } return Task.FromResult(0); });
            Full(passwordRow);
            FlowLayoutPanel actions = Flow();
            Button(actions, "Datenordner öffnen", "Open data folder", "Ouvrir le dossier des données", "Apri cartella dati", () => { Process.Start(new ProcessStartInfo(storage.Root) { UseShellExecute = true }); return Task.FromResult(0); });
            // Closing is blocked while the address is invalid, so the user can correct it.
            Button(actions, "Schliessen", "Close", "Fermer", "Chiudi", () => { if (SaveSource()) Close(); return Task.FromResult(0); });
            Full(actions);
            // Runs before the change handlers are attached, so filling the mode list here saves
            // nothing.
            RefreshLabels();
            language.SelectedIndexChanged += delegate
            {
                if (loading) return;
                // Math.Max maps an empty selection (-1) to index 0, so "de" is used.
                string code = (new string[] { "de", "en", "fr", "it" })[Math.Max(0, language.SelectedIndex)];
                storage.SetLanguage(code);
                UiText.Language = code;
                languageChanged(code);
                RefreshLabels();
                updates.RefreshLanguage();
            };
            mode.SelectedIndexChanged += delegate
            {
                if (!loading)
                {
                    // The stored values must stay in the same order as the items added in
                    // RefreshLabels; an empty selection is stored as "manual".
                    storage.SavePreference("updateMode", (new string[] { "manual", "notify", "auto" })[Math.Max(0, mode.SelectedIndex)]);
                    updates.ModeChanged();
                }
            };
            updates.StatusChanged += UpdateStatus;
            // Unsubscribing keeps the coordinator from calling into this form after it has closed.
            FormClosed += delegate { updates.StatusChanged -= UpdateStatus; };
            UpdateStatus();
        }

        /// <summary>
        /// Applies a language change made elsewhere. The loading flag stops the selection handler
        /// from saving the language again and calling languageChanged back.
        /// </summary>
        internal void SyncLanguage()
        {
            loading = true;
            language.SelectedIndex = Array.IndexOf(new string[] { "de", "en", "fr", "it" }, UiText.Language);
            loading = false;
            RefreshLabels();
            updates.RefreshLanguage();
        }

        private void UpdateStatus()
        {
            // Guards against a status event that arrives while the form is being disposed.
            if (!IsDisposed) status.Text = updates.Status;
        }

        /// <summary>
        /// Rebuilds the mode list in the current language. Clearing and refilling it raises
        /// SelectedIndexChanged, which is ignored while loading is true. A stored mode not found in
        /// the list gives -1, which becomes 0 ("Manual").
        /// </summary>
        private void RefreshLabels()
        {
            loading = true;
            Text = UiText.T("settings.title");
            Translate(grid);
            int index = Array.IndexOf(new string[] { "manual", "notify", "auto" }, storage.UpdateMode());
            mode.Items.Clear();
            mode.Items.AddRange(new object[] { NativeText.S("Manuell", "Manual", "Manuel", "Manuale"), NativeText.S("Automatisch benachrichtigen", "Notify automatically", "Notifier automatiquement", "Notifica automaticamente"), NativeText.S("Kostenlose Updates automatisch installieren", "Install free updates automatically", "Installer automatiquement les mises à jour gratuites", "Installa automaticamente gli aggiornamenti gratuiti") });
            mode.SelectedIndex = Math.Max(0, index);
            passwordStatus.Text = UiText.T(protection.Enabled ? "settings.password.enabled" : "settings.password.disabled");
            loading = false;
        }

        private bool SaveSource()
        {
            string address = source.Text.Trim();
            if (address != "")
            {
                Uri uri;
                if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
                {
                    MessageBox.Show(this, NativeText.S("Bitte eine gültige HTTPS-Adresse eingeben oder das Feld leer lassen.", "Enter a valid HTTPS address or leave the field empty.", "Saisissez une adresse HTTPS valide ou laissez le champ vide.", "Inserisci un indirizzo HTTPS valido oppure lascia vuoto il campo."));
                    return false;
                }
            }
            storage.SavePreference("updateFeedUrl", address);
            return true;
        }

        private static Label Label(string de, string en, string fr, string it)
        {
            // Tag keeps the four texts in de, en, fr, it order, which is the order Translate
            // reads.
            return new Label { Text = NativeText.S(de, en, fr, it), Tag = new[] { de, en, fr, it }, AutoSize = true, MaximumSize = new System.Drawing.Size(720, 0), Margin = new Padding(3, 8, 3, 8) };
        }

        private void Row(Control left, Control right)
        {
            // The post-increment returns the old count, so the new row's index is 0 for the first
            // call, 1 for the next, and so on.
            var rowIndex = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.Dock = DockStyle.Fill;
            right.Dock = DockStyle.Top;
            right.Margin = new Padding(3, 8, 3, 8);
            grid.Controls.Add(left, 0, rowIndex);
            grid.Controls.Add(right, 1, rowIndex);
        }

        /// <summary>
        /// Places one control in a new row spanning both columns.
        /// </summary>
        private void Full(Control control)
        {
            var rowIndex = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Dock = DockStyle.Top;
            grid.Controls.Add(control, 0, rowIndex);
            grid.SetColumnSpan(control, 2);
        }

        private static FlowLayoutPanel Flow()
        {
            return new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 5, 0, 5), Dock = DockStyle.Top };
        }

        /// <summary>
        /// The button is disabled while its action runs, so repeated clicks cannot start it again.
        /// A failure is logged under "Settings" and a generic error is shown. The button is
        /// re-enabled afterwards unless the action disposed it, for example by closing the form.
        /// </summary>
        private void Button(FlowLayoutPanel panel, string de, string en, string fr, string it, Func<Task> action)
        {
            var button = new Button { Text = NativeText.S(de, en, fr, it), Tag = new[] { de, en, fr, it }, AutoSize = true, Padding = new Padding(8, 4, 8, 4), Margin = new Padding(3) };
            button.Click += async delegate
            {
                button.Enabled = false;
                try { await action(); }
                catch (Exception ex) { storage.LogError("Settings", ex); MessageBox.Show(this, NativeText.Error); }
                finally { if (!button.IsDisposed) button.Enabled = true; }
            };
            panel.Controls.Add(button);
        }

        /// <summary>
        /// Recurses through nested panels and updates only controls whose Tag is a string array,
        /// expecting four entries in de, en, fr, it order.
        /// </summary>
        private static void Translate(Control root)
        {
            foreach (Control control in root.Controls)
            {
                string[] labels = control.Tag as string[];
                if (labels != null) control.Text = NativeText.S(labels[0], labels[1], labels[2], labels[3]);
                if (control.HasChildren) Translate(control);
            }
        }
    }
}
