/*
 * Translates interface and error texts into German, Italian, French or English from one static
 * catalogue, and rewrites the texts of an existing Windows Forms control tree in place. The
 * selected language lives in one shared static field; T reads it to pick a column from the
 * catalogue and a culture for formatting arguments. TranslateForm walks controls and tool strip
 * items and swaps any text that equals a catalogue string in any of the four languages for the
 * current language's string, so a form can be translated again after the language changes. A
 * read-only about text is handled line by line, so its labels are translated while the values
 * after them stay. Set Language before calling T or TranslateForm, since neither takes a language
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace TaltaTra
{
    /// <summary>
    /// Native interface/error translations.
    /// </summary>
    internal static class UiText
    {
        /// <summary>
        /// Shared by every caller of T and TranslateForm. It starts as German, which is column 0 of
        /// the catalogue arrays and also the fallback for unknown language codes.
        /// </summary>
        private static string language = "de";

        /// <summary>
        /// Setting this property does not retranslate anything already on screen; call
        /// TranslateForm on open forms afterwards so their existing control texts follow the new
        /// language.
        /// </summary>
        public static string Language
        {
            get { return language; }
            // Normalizing here keeps the field one of de, it, fr or en, which the column choice in
            // T relies on; for example, assigning "FR-ch" stores "fr".
            set { language = NormalizeLanguage(value); }
        }

        public static string NormalizeLanguage(string value)
        {
            // Null becomes empty, then the value is trimmed and lower-cased, and only the part
            // before the first hyphen or underscore is kept, so " it_IT " gives "it". Split always
            // returns at least one element, so index 0 exists even for an empty string.
            string result = (value ?? "").Trim().ToLowerInvariant().Split(new char[] { '-', '_' })[0];
            // Any other code, including the empty string or "es", falls back to German instead of
            // failing.
            return result == "de" || result == "it" || result == "fr" || result == "en" ? result : "de";
        }

        /// <summary>
        /// Looks up a catalogue entry and returns the current language's string, formatted with
        /// args when any are given. The key can be an id such as "json.tooLarge", the exact German
        /// text of an entry, or a German message with one of two known prefixes; anything else is
        /// returned unchanged, and null returns an empty string.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            string[] translations;
            // The ordinal dictionary lookup is tried first; a null key is mapped to the empty key,
            // which has no entry, so it drops into the fallback path below.
            if (!Texts.TryGetValue(key ?? "", out translations))
            {
                // Older native messages contain dynamic suffixes after a German
                // prefix. Known prefixes keep the same keys and placeholders, so
                // diagnostics are still translated without storing one catalogue
                // entry for every possible exception text.
                foreach (KeyValuePair<string, string[]> pair in Texts)
                {
                    // Only column 0, the German text, is compared, so a message already in
                    // Italian, French or English is not recognised here. For example, the exact
                    // text "Die Lizenzdatei ist beschädigt." resolves to the license.damaged
                    // entry.
                    if (string.Equals(pair.Value[0], key, StringComparison.Ordinal))
                    {
                        // The matched entry is then used exactly as if its id had been passed,
                        // including formatting with args.
                        translations = pair.Value;
                        break;
                    }
                }
                // Reached only when neither the key nor any German text matched an entry.
                if (translations == null)
                {
                    // For example, "Ungültiges Lizenzfeld: expires" recurses as
                    // T("license.invalidField", "expires") and, with Language set to en, yields
                    // "Invalid license field: expires". The recursion ends after one step because
                    // the new key is an exact catalogue id.
                    if (key != null && key.StartsWith("Ungültiges Lizenzfeld: ", StringComparison.Ordinal))
                        return T("license.invalidField", key.Substring("Ungültiges Lizenzfeld: ".Length));
                    // Same pattern for duplicate JSON field names: everything after the prefix is
                    // passed on as the single format argument.
                    if (key != null && key.StartsWith("Doppeltes JSON-Feld: ", StringComparison.Ordinal))
                        return T("json.duplicateField", key.Substring("Doppeltes JSON-Feld: ".Length));
                    // Unknown texts pass through untranslated, so a message without a catalogue
                    // entry is still shown rather than lost.
                    return key ?? "";
                }
            }
            // The order de, it, fr, en must match the column order of the catalogue arrays; any
            // value not matched here maps to column 0.
            int index = language == "it" ? 1 : language == "fr" ? 2 : language == "en" ? 3 : 0;
            string format = translations[index];
            // Formatting only happens when arguments are present, so a template such as "Version
            // {0} ist verfügbar." comes back with its placeholder intact if called without
            // arguments. The selected language's culture governs how arguments such as numbers and
            // dates are rendered.
            return args != null && args.Length > 0
                ? string.Format(CultureInfo.GetCultureInfo(language), format, args)
                : format;
        }

        /// <summary>
        /// Recursively replaces the texts of a control tree in place with the current language's
        /// catalogue strings. Text that matches no entry is left as is, so dynamic text on the
        /// listed control types stays untouched unless it happens to equal a catalogue string.
        /// </summary>
        public static void TranslateForm(Control root)
        {
            if (root == null)
                return;

            // Known literals set when the controls are created are replaced
            // with the text of the current language.
            TextBoxBase textBox = root as TextBoxBase;
            // Editable text boxes are never changed, because their text is user input; only a
            // read-only box whose text has the about layout is rewritten.
            if (textBox != null)
            {
                if (textBox.ReadOnly && IsAboutTemplate(textBox.Text))
                    textBox.Text = TranslateAbout(textBox.Text);
            }
            else if (root is Form || root is Label || root is ButtonBase || root is GroupBox || root is TabPage)
            {
                // Only these control types have their own Text replaced; other containers such as
                // panels keep their text, but their children are still visited below.
                root.Text = TranslateKnownLiteral(root.Text);
            }

            // Tool strip items are not child controls, so the Controls loop never reaches them and
            // they need their own walk; this covers any ToolStrip-derived control, such as a menu
            // strip or a status strip.
            ToolStrip strip = root as ToolStrip;
            if (strip != null)
            {
                foreach (ToolStripItem item in strip.Items)
                    TranslateMenuItem(item);
            }
            // Recursion depth equals the nesting depth of the control tree, and each child goes
            // through the same type checks as the root.
            foreach (Control child in root.Controls)
                TranslateForm(child);
        }

        /// <summary>
        /// Translates one item and, for drop-down items such as menu entries, every nested item
        /// beneath it, to any depth.
        /// </summary>
        private static void TranslateMenuItem(ToolStripItem item)
        {
            // Separators and items with empty or non-catalogue text keep their text, because
            // TranslateKnownLiteral returns unmatched text unchanged.
            item.Text = TranslateKnownLiteral(item.Text);
            ToolStripDropDownItem drop = item as ToolStripDropDownItem;
            // Items without a drop-down, such as plain toolbar buttons, end the recursion here.
            if (drop != null)
            {
                foreach (ToolStripItem child in drop.DropDownItems)
                    TranslateMenuItem(child);
            }
        }

        /// <summary>
        /// Finds a catalogue entry that contains the text in any of its four language columns and
        /// returns that entry's string for the current language. Because every column is compared,
        /// a control already shown in French can be switched to English: "Annuler" matches
        /// common.cancel and becomes "Cancel".
        /// </summary>
        private static string TranslateKnownLiteral(string text)
        {
            // When a text occurs in more than one entry, the first entry in the dictionary's
            // enumeration wins. For example, "Einstellungen" appears in both menu.settings and
            // settings.title, whose translations agree, so the result is the same either way.
            foreach (KeyValuePair<string, string[]> pair in Texts)
            {
                foreach (string old in pair.Value)
                {
                    // The comparison is ordinal, so case and whitespace must match exactly;
                    // "Speichern " with a trailing space is not translated.
                    if (string.Equals(text, old, StringComparison.Ordinal))
                        return T(pair.Key);
                }
            }
            // No match means the text is not a catalogue string; returning it unchanged keeps
            // dynamic texts such as file paths intact.
            return text;
        }

        /// <summary>
        /// Recognises the about text by two markers: the first line starts with the product name
        /// followed by a space, and the second line is exactly the active-license sentence in one
        /// of the four languages.
        /// </summary>
        private static bool IsAboutTemplate(string text)
        {
            // Null or empty text, and text without the product-name prefix, is rejected before any
            // splitting.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("TaltaTra Studio ", StringComparison.Ordinal))
                return false;
            // Line endings are normalised so that CRLF and LF texts split the same way; without
            // this, lines[1] would keep a trailing carriage return and never match.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            // A single-line text cannot carry the second-line marker.
            if (lines.Length < 2)
                return false;
            // All four language variants are accepted, so an about box that was already translated
            // once is still recognised on a later TranslateForm call.
            foreach (string active in Texts["about.active"])
            {
                // This is an exact string comparison, so the sentence must fill the whole second
                // line with no extra spaces.
                if (lines[1] == active)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the about text line by line in the current language. Label lines keep the value
        /// after the label, and other lines are translated only when the whole line is a catalogue
        /// string. For example, with Language set to it, "Lizenznummer: ABC-123" becomes "Numero di
        /// licenza: ABC-123", while the first line with the product name and version stays as it
        /// is.
        /// </summary>
        private static string TranslateAbout(string text)
        {
            // The first CRLF found decides the separator for the whole result, so a text with
            // mixed line endings comes back with CRLF throughout.
            string separator = text.Contains("\r\n") ? "\r\n" : "\n";
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            // Only these three labels are matched as prefixes; everything else on a line must
            // match a catalogue string exactly to be translated.
            string[] labelKeys = new string[] { "about.customer", "about.licenseId", "about.device" };
            // Lines are rewritten in place in the array and joined again after the loop.
            for (int i = 0; i < lines.Length; i++)
            {
                bool translatedLabel = false;
                foreach (string key in labelKeys)
                {
                    // Every language variant of the label is tried, so the text can be
                    // re-translated from whichever language it currently shows.
                    foreach (string old in Texts[key])
                    {
                        // The label must be followed by a space, so a line holding only the label,
                        // or a longer word that starts with it, is not treated as a label line.
                        if (lines[i].StartsWith(old + " ", StringComparison.Ordinal))
                        {
                            // The Substring keeps the original space and the value after the old
                            // label. French labels end in " :", so "Numéro de licence : 42"
                            // switched to en becomes "License number: 42".
                            lines[i] = T(key) + lines[i].Substring(old.Length);
                            translatedLabel = true;
                            // The first matching label ends the search for this line, and the
                            // outer break below leaves the key loop too, so a line is never
                            // relabelled twice.
                            break;
                        }
                    }
                    if (translatedLabel)
                        break;
                }
                // Non-label lines, such as the active-license sentence, are translated as a whole;
                // unknown lines, such as the product name with its version or a folder path, stay
                // unchanged.
                if (!translatedLabel)
                    lines[i] = TranslateKnownLiteral(lines[i]);
            }
            // Joining with the detected separator keeps the number and order of lines the same as
            // in the input.
            return string.Join(separator, lines);
        }

        /// <summary>
        /// Each key maps to an array in the column order German, Italian, French, English, which
        /// must match the index chosen in T. An entry with fewer than four strings would make T
        /// fail for the later languages. A template that is formatted with arguments must not
        /// reference more placeholders than the caller passes, since string.Format rejects that.
        /// Keys are compared ordinally, so case matters; most keys are dotted ids, but two are
        /// English sentences used directly as keys, and TranslateKnownLiteral also matches against
        /// every value here.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "app.title", new string[] { "TaltaTra Studio", "TaltaTra Studio", "TaltaTra Studio", "TaltaTra Studio" } },
            { "storage.recoveryTitle", new string[] { "TaltaTra Studio – Wiederherstellung", "TaltaTra Studio – Ripristino", "TaltaTra Studio – Restauration", "TaltaTra Studio – Recovery" } },
            { "storage.recoveryLoaded", new string[] {
                "Die letzte Datendatei konnte nicht gelesen werden. Eine vorherige Sicherung wird geladen. Die vorhandenen Dateien bleiben erhalten.",
                "Impossibile leggere l’ultimo file dei dati. Viene caricato un backup precedente. I file esistenti vengono conservati.",
                "Le dernier fichier de données n’a pas pu être lu. Une sauvegarde précédente est chargée. Les fichiers existants sont conservés.",
                "The latest data file could not be read. A previous backup is being loaded. Existing files are retained." } },
            { "storage.loadFailed", new string[] {
                "Die Reisedaten konnten nicht gelesen werden. Die Datei bleibt erhalten unter:\n{0}\n\n{1}",
                "Impossibile leggere i dati di viaggio. Il file viene conservato in:\n{0}\n\n{1}",
                "Les données de voyage n’ont pas pu être lues. Le fichier est conservé à l’emplacement suivant :\n{0}\n\n{1}",
                "Travel data could not be read. The file is retained at:\n{0}\n\n{1}" } },
            { "Missing language.", new string[] { "Die Sprachauswahl fehlt.", "Manca la lingua selezionata.", "La langue sélectionnée est manquante.", "The language selection is missing." } },
            { "Unsupported language.", new string[] { "Diese Sprache wird nicht unterstützt.", "Questa lingua non è supportata.", "Cette langue n’est pas prise en charge.", "This language is not supported." } },
            { "license.deviceUnavailable", new string[] { "Die Windows-Gerätekennung ist nicht verfügbar.", "Il codice del dispositivo Windows non è disponibile.", "L’identifiant de l’appareil Windows est indisponible.", "The Windows device code is unavailable." } },
            { "license.invalidField", new string[] { "Ungültiges Lizenzfeld: {0}", "Campo della licenza non valido: {0}", "Champ de licence invalide : {0}", "Invalid license field: {0}" } },
            { "license.invalidText", new string[] { "Die Lizenzdatei enthält ungültigen Text.", "Il file di licenza contiene testo non valido.", "Le fichier de licence contient du texte invalide.", "The license file contains invalid text." } },
            { "license.invalidMajor", new string[] { "Ungültige freigegebene Hauptversion.", "Versione principale autorizzata non valida.", "Version majeure autorisée invalide.", "Invalid licensed major version." } },
            { "license.invalidDateOrId", new string[] { "Ungültige Lizenznummer oder Ausstellungsdatum.", "Numero di licenza o data di emissione non validi.", "Numéro de licence ou date d’émission invalide.", "Invalid license number or issue date." } },
            { "json.objectExpected", new string[] { "JSON-Objekt erwartet.", "È richiesto un oggetto JSON.", "Un objet JSON est attendu.", "A JSON object was expected." } },
            { "json.tooLarge", new string[] { "Die Datei ist zu gross.", "Il file è troppo grande.", "Le fichier est trop volumineux.", "The file is too large." } },
            { "json.invalidFormat", new string[] { "Ungültiges JSON-Format.", "Formato JSON non valido.", "Format JSON invalide.", "Invalid JSON format." } },
            { "json.trailingData", new string[] { "Zusätzliche Daten nach JSON.", "Dati aggiuntivi dopo il contenuto JSON.", "Données supplémentaires après le contenu JSON.", "Additional data after the JSON content." } },
            { "json.tooDeep", new string[] { "JSON ist zu stark verschachtelt.", "Il JSON contiene troppi livelli annidati.", "Le JSON contient trop de niveaux imbriqués.", "The JSON is nested too deeply." } },
            { "json.incomplete", new string[] { "Unvollständiges JSON.", "JSON incompleto.", "JSON incomplet.", "Incomplete JSON." } },
            { "json.duplicateField", new string[] { "Doppeltes JSON-Feld: {0}", "Campo JSON duplicato: {0}", "Champ JSON en double : {0}", "Duplicate JSON field: {0}" } },
            { "json.invalidValue", new string[] { "Ungültiger JSON-Wert.", "Valore JSON non valido.", "Valeur JSON invalide.", "Invalid JSON value." } },
            { "json.invalidText", new string[] { "Ungültiger Text.", "Testo non valido.", "Texte invalide.", "Invalid text." } },
            { "json.invalidString", new string[] { "Ungültiger JSON-Text.", "Testo JSON non valido.", "Texte JSON invalide.", "Invalid JSON text." } },
            { "json.incompleteString", new string[] { "Unvollständiger JSON-Text.", "Testo JSON incompleto.", "Texte JSON incomplet.", "Incomplete JSON text." } },
            { "common.ok", new string[] { "OK", "OK", "OK", "OK" } },
            { "common.cancel", new string[] { "Abbrechen", "Annulla", "Annuler", "Cancel" } },
            { "common.save", new string[] { "Speichern", "Salva", "Enregistrer", "Save" } },
            { "common.close", new string[] { "Schliessen", "Chiudi", "Fermer", "Close" } },
            { "common.browse", new string[] { "Auswählen…", "Sfoglia…", "Parcourir…", "Browse…" } },
            { "common.yes", new string[] { "Ja", "Sì", "Oui", "Yes" } },
            { "common.no", new string[] { "Nein", "No", "Non", "No" } },
            { "common.error", new string[] { "Hinweis", "Avviso", "Information", "Notice" } },
            { "common.retry", new string[] { "Erneut versuchen", "Riprova", "Réessayer", "Try again" } },
            { "menu.file", new string[] { "Datei", "File", "Fichier", "File" } },
            { "menu.settings", new string[] { "Einstellungen", "Impostazioni", "Paramètres", "Settings" } },
            { "menu.help", new string[] { "Hilfe", "Aiuto", "Aide", "Help" } },
            { "menu.quit", new string[] { "Beenden", "Esci", "Quitter", "Quit" } },
            { "menu.print", new string[] { "Drucken", "Stampa", "Imprimer", "Print" } },
            { "menu.backup", new string[] { "Sicherung erstellen…", "Crea backup…", "Créer une sauvegarde…", "Create backup…" } },
            { "menu.restore", new string[] { "Sicherung importieren…", "Importa backup…", "Importer une sauvegarde…", "Import backup…" } },
            { "menu.about", new string[] { "Über TaltaTra Studio", "Informazioni su TaltaTra Studio", "À propos de TaltaTra Studio", "About TaltaTra Studio" } },
            { "activation.title", new string[] { "TaltaTra Studio – Aktivierung", "TaltaTra Studio – Attivazione", "TaltaTra Studio – Activation", "TaltaTra Studio – Activation" } },
            { "activation.lead", new string[] { "Mit deiner Dauerlizenz auf diesem Windows-Gerät aktivieren.", "Attiva la licenza permanente su questo dispositivo Windows.", "Activez votre licence permanente sur cet appareil Windows.", "Activate your perpetual license on this Windows device." } },
            { "activation.steps", new string[] {
                "1. Gerätekennung an den Anbieter übermitteln.\n2. Die erhaltene Lizenzdatei importieren.\nDanach funktioniert TaltaTra Studio vollständig offline.",
                "1. Invia il codice del dispositivo al fornitore.\n2. Importa il file di licenza ricevuto.\nTaltaTra Studio funzionerà quindi interamente offline.",
                "1. Transmettez l’identifiant de l’appareil au fournisseur.\n2. Importez le fichier de licence reçu.\nTaltaTra Studio fonctionnera ensuite entièrement hors ligne.",
                "1. Send the device code to the provider.\n2. Import the license file you receive.\nTaltaTra Studio will then work fully offline." } },
            { "activation.device", new string[] { "Gerätekennung", "Codice del dispositivo", "Identifiant de l’appareil", "Device code" } },
            { "activation.copy", new string[] { "Kopieren", "Copia", "Copier", "Copy" } },
            { "activation.request", new string[] { "Geräteanfrage speichern", "Salva richiesta dispositivo", "Enregistrer la demande", "Save device request" } },
            { "activation.import", new string[] { "Lizenzdatei importieren", "Importa file di licenza", "Importer le fichier de licence", "Import license file" } },
            { "activation.missing", new string[] { "Noch keine gültige Lizenz auf diesem Gerät.", "Nessuna licenza valida su questo dispositivo.", "Aucune licence valide sur cet appareil.", "There is no valid license on this device yet." } },
            { "activation.requestSaved", new string[] { "Geräteanfrage gespeichert. Bitte an orders@vendor.example senden.", "Richiesta salvata. Inviare a orders@vendor.example.", "Demande enregistrée. Envoyez-la à orders@vendor.example.", "Device request saved. Please send it to orders@vendor.example." } },
            { "provider.contact", new string[] { "TaltaTra Studio\nAnfragen / Support: support@vendor.example\nBestellungen / Lizenzen: orders@vendor.example", "TaltaTra Studio\nInformazioni / Assistenza: support@vendor.example\nOrdini / Licenze: orders@vendor.example", "TaltaTra Studio\nQuestions / Assistance : support@vendor.example\nCommandes / Licences : orders@vendor.example", "TaltaTra Studio\nEnquiries / Support: support@vendor.example\nOrders / Licenses: orders@vendor.example" } },
            { "activation.requestFilter", new string[] { "TaltaTra-Geräteanfrage (*.ttrequest)|*.ttrequest", "Richiesta dispositivo TaltaTra (*.ttrequest)|*.ttrequest", "Demande d’appareil TaltaTra (*.ttrequest)|*.ttrequest", "TaltaTra device request (*.ttrequest)|*.ttrequest" } },
            { "activation.licenseFilter", new string[] { "TaltaTra-Lizenz (*.ttlicense)|*.ttlicense|Alle Dateien (*.*)|*.*", "Licenza TaltaTra (*.ttlicense)|*.ttlicense|Tutti i file (*.*)|*.*", "Licence TaltaTra (*.ttlicense)|*.ttlicense|Tous les fichiers (*.*)|*.*", "TaltaTra license (*.ttlicense)|*.ttlicense|All files (*.*)|*.*" } },
            { "about.active", new string[] { "Dauerlizenz auf diesem Gerät aktiv", "Licenza permanente attiva su questo dispositivo", "Licence permanente active sur cet appareil", "Perpetual license active on this device" } },
            { "about.customer", new string[] { "Lizenznehmer:", "Titolare della licenza:", "Titulaire de la licence :", "License holder:" } },
            { "about.licenseId", new string[] { "Lizenznummer:", "Numero di licenza:", "Numéro de licence :", "License number:" } },
            { "about.device", new string[] { "Gerätekennung:", "Codice del dispositivo:", "Identifiant de l’appareil :", "Device code:" } },
            { "about.provider", new string[] { "Anbieter", "Fornitore", "Fournisseur", "Provider" } },
            { "about.folder", new string[] { "Datenordner", "Cartella dati", "Dossier des données", "Data folder" } },
            { "about.sources", new string[] { "Länder: Unicode CLDR · Flughäfen: airportsdata", "Paesi: Unicode CLDR · Aeroporti: airportsdata", "Pays : Unicode CLDR · Aéroports : airportsdata", "Countries: Unicode CLDR · Airports: airportsdata" } },
            { "about.notices", new string[] { "Die Datenschutz- und Lizenzhinweise liegen im Programmordner unter docs.", "Le informative sulla privacy e le licenze si trovano nella cartella docs del programma.", "Les informations de confidentialité et de licence se trouvent dans le dossier docs de l’application.", "Privacy and license notices are in the application's docs folder." } },
            { "app.alreadyOpen", new string[] { "TaltaTra Studio ist bereits geöffnet.", "TaltaTra Studio è già aperto.", "TaltaTra Studio est déjà ouvert.", "TaltaTra Studio is already open." } },
            { "app.preferencesCorrupt", new string[] { "Die Programmeinstellungen sind beschädigt oder nicht lesbar. Die vorhandene Datei bleibt erhalten. Bitte eine gültige Sicherung wiederherstellen.", "Le impostazioni del programma sono danneggiate o illeggibili. Il file esistente viene conservato. Ripristina un backup valido.", "Les paramètres de l’application sont endommagés ou illisibles. Le fichier existant est conservé. Restaurez une sauvegarde valide.", "The application settings are damaged or unreadable. The existing file is preserved. Restore a valid backup." } },
            { "app.invalidCall", new string[] { "Ungültiger Programmaufruf.", "Richiesta al programma non valida.", "Requête d’application invalide.", "Invalid application request." } },
            { "app.unsupportedCall", new string[] { "Dieser Programmaufruf wird nicht unterstützt.", "Questa richiesta al programma non è supportata.", "Cette requête d’application n’est pas prise en charge.", "This application request is not supported." } },
            { "app.loadFailed", new string[] { "Die Programmoberfläche konnte nicht geladen werden: {0}", "Impossibile caricare l'interfaccia: {0}", "Impossible de charger l’interface : {0}", "The application interface could not be loaded: {0}" } },
            { "app.startFailed", new string[] { "TaltaTra Studio konnte nicht gestartet werden.\n\n{0}\n\nFalls die WebView2-Laufzeit fehlt, das Setup erneut ausführen.", "Impossibile avviare TaltaTra Studio.\n\n{0}\n\nSe manca il runtime WebView2, esegui nuovamente l'installazione.", "Impossible de démarrer TaltaTra Studio.\n\n{0}\n\nSi le runtime WebView2 est absent, relancez l’installation.", "TaltaTra Studio could not start.\n\n{0}\n\nIf the WebView2 runtime is missing, run setup again." } },
            { "app.closeUnsaved", new string[] { "Die letzten Änderungen konnten nicht gespeichert werden.\n\n{0}\n\nTrotzdem schliessen?", "Impossibile salvare le ultime modifiche.\n\n{0}\n\nChiudere comunque?", "Les dernières modifications n’ont pas pu être enregistrées.\n\n{0}\n\nFermer quand même ?", "The latest changes could not be saved.\n\n{0}\n\nClose anyway?" } },
            { "backup.filter", new string[] { "TaltaTra-Sicherung (*.json)|*.json", "Backup TaltaTra (*.json)|*.json", "Sauvegarde TaltaTra (*.json)|*.json", "TaltaTra backup (*.json)|*.json" } },
            { "backup.importFilter", new string[] { "TaltaTra-Sicherung (*.json)|*.json|Alle Dateien (*.*)|*.*", "Backup TaltaTra (*.json)|*.json|Tutti i file (*.*)|*.*", "Sauvegarde TaltaTra (*.json)|*.json|Tous les fichiers (*.*)|*.*", "TaltaTra backup (*.json)|*.json|All files (*.*)|*.*" } },
            { "backup.tooLarge", new string[] { "Die Sicherung ist zu gross (maximal 8 MB).", "Il backup è troppo grande (massimo 8 MB).", "La sauvegarde est trop volumineuse (8 Mo maximum).", "The backup is too large (maximum 8 MB)." } },
            { "backup.invalid", new string[] { "Keine TaltaTra-Sicherung.", "Il file non è un backup TaltaTra.", "Ce fichier n’est pas une sauvegarde TaltaTra.", "This is not a TaltaTra backup." } },
            { "backup.invalidData", new string[] { "Ungültige Reisedaten.", "Dati di viaggio non validi.", "Données de voyage invalides.", "Invalid travel data." } },
            { "file.tooLarge", new string[] { "Die ausgewählte Datei ist zu gross.", "Il file selezionato è troppo grande.", "Le fichier sélectionné est trop volumineux.", "The selected file is too large." } },
            { "onedrive.chooseFirst", new string[] { "Bitte zuerst eine OneDrive-Datei festlegen.", "Seleziona prima un file OneDrive.", "Sélectionnez d’abord un fichier OneDrive.", "Select a OneDrive file first." } },
            { "license.invalidDevice", new string[] { "Die Gerätekennung ist ungültig.", "Il codice del dispositivo non è valido.", "L’identifiant de l’appareil est invalide.", "The device code is invalid." } },
            { "license.wrongDevice", new string[] { "Diese Lizenz gehört zu einem anderen Gerät.", "Questa licenza appartiene a un altro dispositivo.", "Cette licence appartient à un autre appareil.", "This license belongs to another device." } },
            { "license.invalidSignature", new string[] { "Die Signatur der Lizenz ist ungültig.", "La firma della licenza non è valida.", "La signature de la licence est invalide.", "The license signature is invalid." } },
            { "license.wrongProduct", new string[] { "Diese Lizenz gilt nicht für TaltaTra Studio.", "Questa licenza non è valida per TaltaTra Studio.", "Cette licence n’est pas valable pour TaltaTra Studio.", "This license is not valid for TaltaTra Studio." } },
            { "license.versionNotCovered", new string[] {
                "Diese Lizenz deckt die installierte Hauptversion nicht ab. Verwenden Sie Ihre bisherige Ausgabe oder wenden Sie sich für eine passende Lizenz an den Anbieter.",
                "Questa licenza non copre la versione principale installata. Usa l'edizione precedente oppure contatta il fornitore per una licenza adatta.",
                "Cette licence ne couvre pas la version majeure installée. Utilisez votre édition précédente ou contactez le fournisseur pour obtenir une licence adaptée.",
                "This license does not cover the installed major version. Use your previous edition or contact the provider for a suitable license." } },
            { "license.invalidFile", new string[] { "Die Lizenzdatei ist ungültig.", "Il file di licenza non è valido.", "Le fichier de licence est invalide.", "The license file is invalid." } },
            { "license.damaged", new string[] { "Die Lizenzdatei ist beschädigt.", "Il file di licenza è danneggiato.", "Le fichier de licence est endommagé.", "The license file is damaged." } },
            { "license.unknownFormat", new string[] { "Unbekanntes Lizenzformat.", "Formato della licenza sconosciuto.", "Format de licence inconnu.", "Unknown license format." } },
            { "settings.title", new string[] { "Einstellungen", "Impostazioni", "Paramètres", "Settings" } },
            { "settings.language", new string[] { "Sprache", "Lingua", "Langue", "Language" } },
            { "settings.languageHint", new string[] { "Sprache für die Programmoberfläche auswählen.", "Scegli la lingua dell'interfaccia.", "Choisissez la langue de l’interface.", "Choose the language used by the application." } },
            { "language.de", new string[] { "Deutsch", "Deutsch", "Deutsch", "Deutsch" } },
            { "language.it", new string[] { "Italiano", "Italiano", "Italiano", "Italiano" } },
            { "language.fr", new string[] { "Français", "Français", "Français", "Français" } },
            { "language.en", new string[] { "English", "English", "English", "English" } },
            { "settings.password", new string[] { "Passwortschutz", "Protezione con password", "Protection par mot de passe", "Password protection" } },
            { "settings.password.enabled", new string[] { "Aktiviert", "Attivata", "Activée", "Enabled" } },
            { "settings.password.disabled", new string[] { "Nicht aktiviert", "Non attivata", "Désactivée", "Disabled" } },
            { "settings.password.manage", new string[] { "Passwort einrichten / ändern…", "Imposta / cambia password…", "Configurer / modifier le mot de passe…", "Set / change password…" } },
            { "settings.password.lock", new string[] { "Jetzt sperren", "Blocca ora", "Verrouiller maintenant", "Lock now" } },
            { "settings.password.notice", new string[] { "Der Passwortschutz sperrt den Zugriff auf diese App. Reisedaten und exportierte Sicherungen werden dadurch nicht verschlüsselt.", "La password blocca l'accesso a questa app. I dati di viaggio e i backup esportati non vengono crittografati.", "Le mot de passe verrouille l’accès à cette application. Les données de voyage et les sauvegardes exportées ne sont pas chiffrées.", "The password locks access to this app. Travel data and exported backups are not encrypted by this feature." } },
            { "settings.password.corrupt", new string[] { "Passwortkonfiguration beschädigt – Zugriff gesperrt", "Configurazione password danneggiata: accesso bloccato", "Configuration du mot de passe endommagée : accès bloqué", "Password configuration damaged — access locked" } },
            { "settings.storage", new string[] { "Speicherort", "Cartella dei dati", "Emplacement des données", "Storage location" } },
            { "settings.storage.open", new string[] { "Datenordner öffnen", "Apri cartella dati", "Ouvrir le dossier des données", "Open data folder" } },
            { "settings.updates", new string[] { "Programmaktualisierungen", "Aggiornamenti del programma", "Mises à jour de l’application", "Application updates" } },
            { "settings.updates.auto", new string[] { "Automatisch nach Aktualisierungen suchen", "Cerca aggiornamenti automaticamente", "Rechercher automatiquement les mises à jour", "Check for updates automatically" } },
            { "settings.updates.check", new string[] { "Jetzt nach Aktualisierungen suchen", "Cerca aggiornamenti ora", "Rechercher les mises à jour maintenant", "Check for updates now" } },
            { "settings.updates.source", new string[] { "Adresse für Aktualisierungen", "Indirizzo degli aggiornamenti", "Adresse des mises à jour", "Update address" } },
            { "settings.saved", new string[] { "Einstellungen gespeichert.", "Impostazioni salvate.", "Paramètres enregistrés.", "Settings saved." } },
            { "password.unlock.title", new string[] { "TaltaTra Studio entsperren", "Sblocca TaltaTra Studio", "Déverrouiller TaltaTra Studio", "Unlock TaltaTra Studio" } },
            { "password.unlock.hint", new string[] { "Bitte Ihr App-Passwort eingeben, um fortzufahren.", "Inserisci la password dell'app per continuare.", "Saisissez le mot de passe de l’application pour continuer.", "Enter your app password to continue." } },
            { "password.unlock.action", new string[] { "Entsperren", "Sblocca", "Déverrouiller", "Unlock" } },
            { "password.setup.title", new string[] { "Passwortschutz einrichten", "Imposta protezione con password", "Configurer la protection par mot de passe", "Set up password protection" } },
            { "password.change.title", new string[] { "Passwortschutz verwalten", "Gestisci protezione con password", "Gérer la protection par mot de passe", "Manage password protection" } },
            { "password.current", new string[] { "Aktuelles Passwort", "Password attuale", "Mot de passe actuel", "Current password" } },
            { "password.new", new string[] { "Neues Passwort", "Nuova password", "Nouveau mot de passe", "New password" } },
            { "password.confirm", new string[] { "Neues Passwort wiederholen", "Ripeti nuova password", "Confirmer le nouveau mot de passe", "Confirm new password" } },
            { "password.show", new string[] { "Passwörter anzeigen", "Mostra password", "Afficher les mots de passe", "Show passwords" } },
            { "password.minimum", new string[] { "Mindestens 8 Zeichen. Bewahren Sie Ihr Passwort an einem sicheren Ort auf.", "Almeno 8 caratteri. Conserva la password in un luogo sicuro.", "Au moins 8 caractères. Conservez votre mot de passe en lieu sûr.", "At least 8 characters. Keep your password in a safe place." } },
            { "password.disable", new string[] { "Passwortschutz ausschalten", "Disattiva protezione con password", "Désactiver la protection par mot de passe", "Turn off password protection" } },
            { "password.wrong", new string[] { "Das Passwort stimmt nicht. Bitte erneut versuchen.", "La password non è corretta. Riprova.", "Le mot de passe est incorrect. Réessayez.", "The password is incorrect. Please try again." } },
            { "password.mismatch", new string[] { "Die neuen Passwörter stimmen nicht überein.", "Le nuove password non coincidono.", "Les nouveaux mots de passe ne correspondent pas.", "The new passwords do not match." } },
            { "password.invalid", new string[] { "Das neue Passwort muss 8 bis 1024 Zeichen lang sein und darf nicht nur aus Leerzeichen bestehen.", "La nuova password deve contenere da 8 a 1024 caratteri e non può essere composta solo da spazi.", "Le nouveau mot de passe doit contenir de 8 à 1024 caractères et ne peut pas être composé uniquement d’espaces.", "The new password must contain 8 to 1024 characters and cannot consist only of spaces." } },
            { "password.corrupt", new string[] {
                "Die Passwortkonfiguration fehlt, ist beschädigt oder nicht lesbar. Der Zugriff bleibt gesperrt. Stellen Sie die ursprüngliche gültige Passwortkonfiguration wieder her.",
                "La configurazione della password è mancante, danneggiata o illeggibile. L'accesso resta bloccato. Ripristina la configurazione originale valida.",
                "La configuration du mot de passe est absente, endommagée ou illisible. L’accès reste bloqué. Restaurez la configuration d’origine valide.",
                "The password configuration is missing, damaged or unreadable. Access remains locked. Restore the original valid password configuration." } },
            { "password.saveFailed", new string[] {
                "Die Änderung konnte nicht gespeichert werden. Der bisherige Passwortschutz bleibt bestehen. Bitte die Schreibrechte im Datenordner prüfen.",
                "Impossibile salvare la modifica. La protezione precedente resta attiva. Controlla i permessi di scrittura nella cartella dati.",
                "La modification n’a pas pu être enregistrée. La protection précédente reste en place. Vérifiez les droits d’écriture du dossier des données.",
                "The change could not be saved. The previous password protection remains in place. Check write permissions for the data folder." } },
            { "password.changed", new string[] { "Passwortschutz aktualisiert.", "Protezione con password aggiornata.", "Protection par mot de passe mise à jour.", "Password protection updated." } },
            { "update.checking", new string[] { "Aktualisierungen werden gesucht…", "Ricerca aggiornamenti…", "Recherche des mises à jour…", "Checking for updates…" } },
            { "update.current", new string[] { "Sie verwenden die aktuelle Version.", "Stai usando la versione più recente.", "Vous utilisez la dernière version.", "You are using the latest version." } },
            { "update.available", new string[] { "Version {0} ist verfügbar.", "È disponibile la versione {0}.", "La version {0} est disponible.", "Version {0} is available." } },
            { "update.failed", new string[] { "Die Aktualisierung konnte nicht geprüft werden. Bitte später mit Internetverbindung erneut versuchen.", "Impossibile verificare gli aggiornamenti. Riprova più tardi con una connessione Internet.", "Impossible de vérifier les mises à jour. Réessayez plus tard avec une connexion Internet.", "Updates could not be checked. Try again later with an Internet connection." } },
            { "update.download", new string[] { "Aktualisierung herunterladen", "Scarica aggiornamento", "Télécharger la mise à jour", "Download update" } },
            { "update.install", new string[] { "Aktualisierung installieren", "Installa aggiornamento", "Installer la mise à jour", "Install update" } },
            { "update.later", new string[] { "Später", "Più tardi", "Plus tard", "Later" } },
            { "update.notConfigured", new string[] { "Es ist noch keine Adresse für Programmaktualisierungen eingerichtet.", "Non è ancora stato configurato un indirizzo per gli aggiornamenti.", "Aucune adresse de mise à jour n’est encore configurée.", "No application update address has been configured yet." } }
        };
    }
}
