/*
 * Keeps the desktop app's data, preferences, language setting and update snapshots as files under
 * one root folder, plus a few per-user registry values. Every file write goes through AtomicWrite,
 * which can keep the previous version as a .bak copy, and the readers fall back to that copy when
 * the main file fails to parse. Preferences are re-read from disk on every get or set, so no
 * preference state is cached in memory. NativeText picks one of four fixed message translations
 * using the current UI language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace TaltaTra
{
    /// <summary>
    /// Each instance is bound to one Root folder, and every path it hands out is built under that
    /// folder.
    /// </summary>
    internal sealed class DesktopStorage
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; it is read by Language and written by SetLanguage.
        /// </summary>
        internal const string RegistryPath = @"Software\DaldaVik\TaltaTraStudio";
        internal readonly string Root;
        /// <summary>
        /// When true, Language and SetLanguage skip the registry and use only the preferences file.
        /// </summary>
        internal bool Isolated;
        /// <summary>
        /// Creating the folder up front lets later writes and snapshots assume that Root exists.
        /// </summary>
        internal DesktopStorage(string root) { Root = root; Directory.CreateDirectory(root); }
        internal string DataPath { get { return Path.Combine(Root, "Reisedaten.json"); } }
        internal string LicensePath { get { return Path.Combine(Root, "Lizenz.ttlicense"); } }
        internal string PreferencesPath { get { return Path.Combine(Root, "Einstellungen.json"); } }
        internal static string DeviceCode()
        {
            // Opens the 64-bit registry view so that a 32-bit process reads the same key as a
            // 64-bit one.
            using (RegistryKey value = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
            {
                // If the key is missing, null is passed through and LicenseCore decides how to
                // handle it.
                return LicenseCore.DeviceCodeFromIdentity(value == null ? null : value.GetValue("MachineGuid") as string);
            }
        }
        /// <summary>
        /// Throws before any reading if the file is larger than maxBytes, and throws
        /// FileNotFoundException if the file is missing.
        /// </summary>
        internal static string ReadText(string path, int maxBytes)
        {
            FileInfo info = new FileInfo(path);
            if (info.Length > maxBytes) throw new InvalidDataException("Die ausgewählte Datei ist zu gross.");
            // The strict decoder throws on invalid UTF-8 instead of silently substituting
            // characters.
            return File.ReadAllText(path, new UTF8Encoding(false, true));
        }
        /// <summary>
        /// Serializes the value and parses it back, which enforces the 8,000,000-byte limit and
        /// turns it into plain dictionaries and lists. The result must hold a "state" object whose
        /// "persons" is a list. The parsed copy is returned, not the caller's object.
        /// </summary>
        internal static Dictionary<string, object> CheckBackup(object value)
        {
            string text = Json.Stringify(value);
            if (Encoding.UTF8.GetByteCount(text) > 8000000) throw new InvalidDataException("Die Sicherung ist zu gross (maximal 8 MB).");
            Dictionary<string, object> root = Json.ParseObject(text, 8000000);
            object state;
            if (!root.TryGetValue("state", out state) || !(state is Dictionary<string, object>))
            {
                throw new InvalidDataException("Keine TaltaTra-Sicherung.");
            }
            object persons;
            Dictionary<string, object> fields = (Dictionary<string, object>)state;
            if (!fields.TryGetValue("persons", out persons) || !(persons is List<object>)) throw new InvalidDataException("Ungültige Reisedaten.");
            return root;
        }
        internal object LoadBackup()
        {
            // A missing data file means there is no saved data yet, so the method returns null
            // instead of throwing.
            if (!File.Exists(DataPath)) return null;
            try { return Json.ParseObject(ReadText(DataPath, 8000000), 8000000); }
            catch (Exception error)
            {
                // This .bak file is the previous version that AtomicWrite kept during the last
                // save.
                string backup = DataPath + ".bak";
                if (File.Exists(backup))
                {
                    object recovered = Json.ParseObject(ReadText(backup, 8000000), 8000000);
                    MessageBox.Show(UiText.T("storage.recoveryLoaded"), UiText.T("storage.recoveryTitle"));
                    return recovered;
                }
                throw new InvalidDataException(UiText.T("storage.loadFailed", DataPath, UiText.T(error.Message)));
            }
        }
        /// <summary>
        /// Validation comes first, so invalid data throws and the existing file and its .bak stay
        /// untouched.
        /// </summary>
        internal void SaveBackup(object value) { AtomicWrite(DataPath, Json.Stringify(CheckBackup(value)), true); }
        internal Dictionary<string, object> Preferences()
        {
            // A missing file yields an empty dictionary, so a first run behaves as if no
            // preferences are set.
            if (!File.Exists(PreferencesPath)) return new Dictionary<string, object>();
            try { return Json.ParseObject(ReadText(PreferencesPath, 16384), 16384); }
            catch (Exception error)
            {
                if (File.Exists(PreferencesPath + ".bak"))
                {
                    // Falls back to the copy kept by the previous write. If that copy is also
                    // unreadable, its exception propagates.
                    return Json.ParseObject(ReadText(PreferencesPath + ".bak", 16384), 16384);
                }
                throw new InvalidDataException(UiText.T("app.preferencesCorrupt"), error);
            }
        }
        internal string OneDrivePath()
        {
            object value;
            if (!Preferences().TryGetValue("oneDrivePath", out value)) return null;
            return value as string;
        }
        /// <summary>
        /// Read-modify-write: reloads all preferences so other keys survive, then rewrites the
        /// whole file.
        /// </summary>
        internal void SetOneDrivePath(string path)
        {
            Dictionary<string, object> prefs = Preferences();
            prefs["oneDrivePath"] = path;
            AtomicWrite(PreferencesPath, Json.Stringify(prefs), true);
        }
        internal object OneDriveStatus()
        {
            string path = OneDrivePath();
            // The name is only the last path segment; for example, "D:\Sync\Reisen" gives
            // "Reisen".
            return new Dictionary<string, object> { { "linked", !String.IsNullOrEmpty(path) }, { "name", String.IsNullOrEmpty(path) ? "" : Path.GetFileName(path) } };
        }
        /// <summary>
        /// Writes to a uniquely named temp file in the same folder and then swaps it in, so readers
        /// see either the old or the new content, never a partial file.
        /// </summary>
        internal static void AtomicWrite(string path, string text, bool recovery)
        {
            string full = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(full);
            Directory.CreateDirectory(directory);
            string temporary = Path.Combine(directory, ".taltatra-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                // CreateNew refuses to overwrite an existing file, and Flush(true) pushes the
                // bytes to disk before the swap.
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // With recovery set, File.Replace keeps the old file as path + ".bak", which the
                // load fallbacks read.
                if (File.Exists(full)) File.Replace(temporary, full, recovery ? full + ".bak" : null);
                else File.Move(temporary, full);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        internal void SavePreference(string key, object value)
        {
            Dictionary<string, object> preferences = Preferences();
            preferences[key] = value;
            AtomicWrite(PreferencesPath, Json.Stringify(preferences), true);
        }
        internal string Preference(string key, string fallback)
        {
            object value;
            // A value stored under the key that is not a string also returns the fallback.
            return Preferences().TryGetValue(key, out value) && value is string ? (string)value : fallback;
        }
        /// <summary>
        /// Lookup order: the registry (unless Isolated), then the "language" preference, then the
        /// Language.ini file in the install folder. The first non-empty value wins and is then
        /// normalized.
        /// </summary>
        internal string Language()
        {
            string value = null;
            if (!Isolated)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    if (key != null) value = key.GetValue("Language") as string;
            }
            if (String.IsNullOrEmpty(value)) value = Preference("language", null);
            if (String.IsNullOrEmpty(value))
            {
                string installerFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language.ini");
                if (File.Exists(installerFile))
                    foreach (string line in File.ReadAllLines(installerFile))
                        if (line.StartsWith("language=", StringComparison.OrdinalIgnoreCase)) value = line.Substring(9).Trim();
            }
            return UiText.NormalizeLanguage(value);
        }
        internal void SetLanguage(string language)
        {
            string normalized = UiText.NormalizeLanguage(language);
            // The preference is always written, so an isolated instance still remembers the
            // choice.
            SavePreference("language", normalized);
            if (!Isolated)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue("Language", normalized);
                    // Maps the normalized code to a numeric DWORD; any code other than en, fr or
                    // it gets 1031.
                    key.SetValue("InstallerLanguage", normalized == "en" ? 1033 : normalized == "fr" ? 1036 : normalized == "it" ? 1040 : 1031, RegistryValueKind.DWord);
                }
            }
        }
        internal string UpdateMode()
        {
            string mode = Preference("updateMode", "notify");
            // A missing or unrecognized value, such as "daily", becomes "notify".
            return mode == "auto" || mode == "manual" ? mode : "notify";
        }
        internal string UpdateFeed()
        {
            string configured = Preference("updateFeedUrl", null);
            // A configured empty string is returned as is and does not fall through to
            // ProductConfig.json.
            if (configured != null) return configured;
            string productFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProductConfig.json");
            if (File.Exists(productFile))
            {
                Dictionary<string, object> product = Json.ParseObject(ReadText(productFile, 16384), 16384);
                object value;
                if (product.TryGetValue("updateFeedUrl", out value) && value is string) return (string)value;
            }
            return "";
        }
        internal string UpdatesRoot { get { return Path.Combine(Root, "Updates"); } }
        /// <summary>
        /// Copies the known root files into a new backup folder, verifies each copy by SHA-256, and
        /// records the hashes in snapshot.json. Returns the folder path.
        /// </summary>
        internal string CreateUpdateSnapshot(string targetVersion)
        {
            // The UTC timestamp plus a GUID keeps two snapshots for the same version in the same
            // second from colliding.
            string directory = Path.Combine(UpdatesRoot, "Backups", "before-" + targetVersion + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            Dictionary<string, object> hashes = new Dictionary<string, object>();
            string[] files = { "Reisedaten.json", "Reisedaten.json.bak", "Einstellungen.json", "Einstellungen.json.bak", "Lizenz.ttlicense", "app-password.json", "last-version.json" };
            foreach (string name in files)
            {
                string source = Path.Combine(Root, name);
                if (File.Exists(source))
                {
                    // Refuses link sources, so the snapshot never follows a reparse point out of
                    // Root.
                    if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Snapshot source is a file-system link.");
                    string target = Path.Combine(directory, name);
                    // A false overwrite flag makes the copy throw if the target already exists.
                    File.Copy(source, target, false);
                    string sourceHash = HashFile(source);
                    string copyHash = HashFile(target);
                    if (sourceHash != copyHash) throw new IOException("Snapshot verification failed.");
                    hashes[name] = copyHash;
                }
            }
            // No .bak is kept here because the file is new in a fresh folder.
            AtomicWrite(Path.Combine(directory, "snapshot.json"), Json.Stringify(new Dictionary<string, object>{
                {"createdUtc", DateTime.UtcNow.ToString("o")}, {"targetVersion", targetVersion}, {"files", hashes}}), false);
            return directory;
        }
        /// <summary>
        /// Takes a snapshot the first time a new version starts, detected by comparing against the
        /// version stored in last-version.json.
        /// </summary>
        internal void EnsureStartupSnapshot(string version)
        {
            string marker = Path.Combine(Root, "last-version.json");
            string previous = "";
            if (File.Exists(marker))
            {
                Dictionary<string, object> value = Json.ParseObject(ReadText(marker, 4096), 4096);
                object text;
                // A non-string version gives null, which differs from any real version and
                // triggers a snapshot.
                if (value.TryGetValue("version", out text)) previous = text as string;
            }
            if (previous == version) return;
            // Runs before the marker is rewritten, so the snapshot keeps the old
            // last-version.json. With no data file, only the marker is written.
            if (File.Exists(DataPath)) CreateUpdateSnapshot(version);
            AtomicWrite(marker, Json.Stringify(new Dictionary<string, object>{
                {"version", version}, {"firstStartedUtc", DateTime.UtcNow.ToString("o")}}), true);
        }
        /// <summary>
        /// Returns 64 uppercase hex characters, which are compared as strings in
        /// CreateUpdateSnapshot.
        /// </summary>
        internal static string HashFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        internal void LogError(string area, Exception error)
        {
            // Overwrites the file each time, so it holds only the latest error. Exceptions are
            // swallowed so that logging cannot raise a second error.
            try { AtomicWrite(Path.Combine(Root, "last-error.txt"), DateTime.UtcNow.ToString("o") + "\r\n" + area + "\r\n" + error.ToString(), false); }
            catch { }
        }
    }

    internal static class NativeText
    {
        /// <summary>
        /// Any language other than en, fr or it, including null, gets the German text.
        /// </summary>
        internal static string S(string de, string en, string fr, string it)
        {
            return UiText.Language == "en" ? en : UiText.Language == "fr" ? fr : UiText.Language == "it" ? it : de;
        }
        /// <summary>
        /// Evaluated on every get, so it follows the current UI language. It points users to the
        /// file that LogError writes.
        /// </summary>
        internal static string Error
        {
            get
            {
                return S(
                    "Der Vorgang konnte nicht abgeschlossen werden. Bitte prüfe die Datei oder Updateadresse. Details stehen unter last-error.txt im Datenordner.",
                    "The operation could not be completed. Check the file or update address. Details are saved in last-error.txt in your data folder.",
                    "L’opération n’a pas pu être terminée. Vérifiez le fichier ou l’adresse de mise à jour. Les détails figurent dans last-error.txt dans le dossier des données.",
                    "Impossibile completare l’operazione. Controlla il file o l’indirizzo degli aggiornamenti. I dettagli sono in last-error.txt nella cartella dei dati.");
            }
        }
    }
}
