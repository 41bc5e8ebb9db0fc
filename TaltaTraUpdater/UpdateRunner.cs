/*
 * Runs as a single-instance helper that installs a signed update for the desktop application and
 * puts things back if that fails. Main reads a JSON plan and checks the manifest signature,
 * version order, licence, installer and pre-update data snapshot. It then writes ready.json and
 * waits up to 90 seconds for the named parent process to exit. After that it backs up the program
 * files and the uninstall version registry values, runs the installer silently, reapplies the data
 * snapshot and checks the installed file version. An abandon.json file in the plan directory
 * cancels the run at each checkpoint, and nothing is replaced while the application mutex exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TaltaTra
{
    internal static class UpdateRunner
    {
        /// <summary>
        /// Main holds this mutex for its whole run, so a second runner started at the same time
        /// returns exit code 2 without touching anything.
        /// </summary>
        private const string MutexName = @"Local\DaldaVik.TaltaTraStudio.UpdateRunner";
        /// <summary>
        /// The application's own mutex; ApplicationClosed uses only whether it can be opened to
        /// tell if the application is running.
        /// </summary>
        private const string AppMutexName = @"Local\DaldaVik.TaltaTraStudio";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DaldaVik.TaltaTraStudio";
        /// <summary>
        /// ValidateSnapshot and PreserveData look only at these names, so a snapshot entry under
        /// any other name is neither verified nor restored.
        /// </summary>
        private static readonly string[] DataFiles = new string[]{"Reisedaten.json", "Reisedaten.json.bak", "Einstellungen.json", "Einstellungen.json.bak", "Lizenz.ttlicense", "app-password.json", "last-version.json"};
        /// <summary>
        /// Each of these four names is recorded as present or absent, so recovery can rewrite the
        /// values that existed and delete the ones that did not.
        /// </summary>
        private static readonly string[] VersionValueNames = new string[]{"DisplayVersion", "VersionMajor", "VersionMinor", "Version"};
        /// <summary>
        /// When Present is false, Value stays null and Kind keeps its default;
        /// RestoreUninstallVersions then deletes that value instead of writing it.
        /// </summary>
        private sealed class RegistryVersionValue { internal bool Present { get; set; } internal object Value { get; set; } internal RegistryValueKind Kind { get; set; } }

        private static string PublicKey()
        {
            // Reads the embedded key text again on each call; the same key verifies both the
            // update manifest and the licence.
            using (StreamReader r = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TaltaTra.PublicKey"))) return r.ReadToEnd();
        }
        private static string Field(Dictionary<string, object> data, string key)
        {
            // Only a string value passes; a missing key, a number or a JSON null throws, so
            // callers never receive null.
            object value; if (!data.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("Missing plan field: " + key);
            return (string)value;
        }
        private static string Within(string path, string root)
        {
            string full = Path.GetFullPath(path), parent = Path.GetFullPath(root);
            // The root gets exactly one trailing separator, so for root C:\U the path C:\U2\x is
            // rejected, and so is C:\U itself.
            string rootWithSeparator = parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update path is outside the update directory.");
            // Walks from the full path up through its parents down to the root itself. For root
            // C:\U and path C:\U\a\b it checks C:\U\a\b, C:\U\a and C:\U, then stops at C:\
            // because its length 3 is below 5 - 1. Parts that do not exist are skipped, and any
            // existing reparse point fails.
            for (string current = full; current != null && current.Length >= rootWithSeparator.Length - 1; current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Update path contains a link.");
            return full;
        }

        private static void CopyAtomic(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The staged copy sits next to the target, so the last step is a rename on the same
            // volume rather than a copy.
            string staged = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Overwrite is false, so a name collision with an existing staged file throws
                // instead of replacing it.
                File.Copy(source, staged, false);
                // File.Replace keeps the previous target as target + ".update-recovery"; a missing
                // target is simply moved into place.
                if (File.Exists(target)) File.Replace(staged, target, target + ".update-recovery"); else File.Move(staged, target);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
        }

        /// <summary>
        /// Returns the relative names of the files it copied, so recovery restores exactly those
        /// files and no others.
        /// </summary>
        private static List<string> BackupProgram(string program, string destination)
        {
            List<string> names = new List<string>();
            Directory.CreateDirectory(destination);
            // Only files of this fixed set that currently exist are recorded, so an absent file
            // stays absent after recovery.
            foreach (string file in new[] { "TaltaTraStudio.exe", "TaltaTraStudio.exe.config", "TaltaTraUpdater.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "ProductConfig.json", "Language.ini", "Uninstall.exe" })
                if (File.Exists(Path.Combine(program, file))) names.Add(file);
            string docs = Path.Combine(program, "docs");
            if (Directory.Exists(docs))
                foreach (string file in Directory.GetFiles(docs))
                    if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) names.Add(Path.Combine("docs", Path.GetFileName(file)));
            foreach (string relative in names)
            {
                string target = Path.Combine(destination, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Overwrite is false, so a ProgramBackup directory that already holds one of these
                // files makes the backup throw.
                File.Copy(Path.Combine(program, relative), target, false);
            }
            return names;
        }

        private static Dictionary<string, RegistryVersionValue> BackupUninstallVersions(string planDirectory)
        {
            Dictionary<string, RegistryVersionValue> snapshot = new Dictionary<string, RegistryVersionValue>(StringComparer.Ordinal);
            string[] valueNames;
            // Uses the 64-bit view of the current-user hive; RestoreUninstallVersions opens the
            // same view so both touch the same key.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(UninstallKey, false))
            {
                // A missing key gives an empty name list, so every tracked value is recorded as
                // absent.
                valueNames = key == null ? new string[0] : key.GetValueNames();
                foreach (string name in VersionValueNames)
                {
                    RegistryVersionValue item = new RegistryVersionValue();
                    foreach (string actual in valueNames)
                        if (string.Equals(actual, name, StringComparison.OrdinalIgnoreCase)) { item.Present = true; break; }
                    if (item.Present)
                    {
                        // DoNotExpandEnvironmentNames keeps expandable strings as stored, so
                        // writing them back with the same kind reproduces the original data.
                        item.Value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        item.Kind = key.GetValueKind(name);
                    }
                    snapshot.Add(name, item);
                }
            }
            Dictionary<string, object> encoded = new Dictionary<string, object>();
            foreach (KeyValuePair<string, RegistryVersionValue> pair in snapshot)
                encoded[pair.Key] = new Dictionary<string, object> { { "present", pair.Value.Present }, { "kind", (int)pair.Value.Kind }, { "value", pair.Value.Value } };
            DesktopStorage.AtomicWrite(Path.Combine(planDirectory, "uninstall-version-backup.json"), Json.Stringify(encoded), false);
            return snapshot;
        }

        private static void RestoreUninstallVersions(Dictionary<string, RegistryVersionValue> backup)
        {
            // Null means the backup was never taken, so there is nothing to restore.
            if (backup == null) return;
            RequireApplicationClosed();
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                bool anyPresent = false;
                foreach (KeyValuePair<string, RegistryVersionValue> pair in backup)
                    if (pair.Value.Present) { anyPresent = true; break; }
                // The key is created only when some value has to be written back; if none existed
                // and the key is gone, there is nothing to delete.
                using (RegistryKey key = baseKey.OpenSubKey(UninstallKey, true) ?? (anyPresent ? baseKey.CreateSubKey(UninstallKey) : null))
                {
                    if (key == null) return;
                    foreach (KeyValuePair<string, RegistryVersionValue> pair in backup)
                    {
                        // Absent values are deleted with throwOnMissingValue false, so a value
                        // that is already missing does not fail the restore.
                        if (pair.Value.Present) key.SetValue(pair.Key, pair.Value.Value, pair.Value.Kind);
                        else key.DeleteValue(pair.Key, false);
                    }
                }
            }
        }

        private static void VerifyInstalledVersion(string programRoot, string expected)
        {
            // The path check runs before the existence check, so an executable reached through a
            // link is rejected before it is read.
            string exe = Within(Path.Combine(programRoot, "TaltaTraStudio.exe"), programRoot);
            int[] wanted = LicenseCore.ParseVersion(expected);
            if (!File.Exists(exe)) throw new InvalidDataException("The updated application executable is missing.");
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(exe);
            if (version.FileMajorPart != wanted[0] || version.FileMinorPart != wanted[1] || version.FileBuildPart != wanted[2] || version.FilePrivatePart != 0 || version.ProductMajorPart != wanted[0] || version.ProductMinorPart != wanted[1] || version.ProductBuildPart != wanted[2] || version.ProductPrivatePart != 0) throw new InvalidDataException("The installed application version does not match the signed update.");
        }

        private static Dictionary<string, object> ValidateSnapshot(string snapshot, string expectedVersion)
        {
            // The metadata file is read with a 16384-character limit and must be a JSON object
            // containing a files object.
            Dictionary<string, object> metadata = Json.ParseObject(DesktopStorage.ReadText(Within(Path.Combine(snapshot, "snapshot.json"), snapshot), 16384), 16384);
            object rawFiles;
            if (!metadata.TryGetValue("files", out rawFiles) || !(rawFiles is Dictionary<string, object>)) throw new InvalidDataException("Invalid data snapshot.");
            // The target version is compared only when expectedVersion is not null; PreserveData
            // passes null and skips this check.
            if (expectedVersion != null && Field(metadata, "targetVersion") != expectedVersion) throw new InvalidDataException("Snapshot version does not match the update.");
            Dictionary<string, object> files = (Dictionary<string, object>)rawFiles;
            foreach (string name in DataFiles)
            {
                object expected;
                // Data files that the snapshot does not list are skipped; each listed one must
                // exist and match its recorded hash.
                if (!files.TryGetValue(name, out expected)) continue;
                string source = Within(Path.Combine(snapshot, name), snapshot);
                if (!(expected is string) || !File.Exists(source) || DesktopStorage.HashFile(source) != (string)expected) throw new InvalidDataException("The pre-update data snapshot failed verification.");
            }
            return files;
        }

        private static bool ApplicationClosed()
        {
            // Opening the mutex succeeding means it exists; any exception other than the not-found
            // one propagates to the caller.
            try { using (Mutex.OpenExisting(AppMutexName)) { return false; } }
            catch (WaitHandleCannotBeOpenedException) { return true; }
        }

        private static void RequireApplicationClosed()
        {
            if (!ApplicationClosed()) throw new IOException("TaltaTra Studio is still running. No application or travel data may be replaced.");
        }

        private static void RequireNotAbandoned(string planDirectory)
        {
            // The cancellation exception goes to Main's general catch and is handled there like
            // any other failure.
            if (File.Exists(Path.Combine(planDirectory, "abandon.json"))) throw new OperationCanceledException("The application cancelled this update handoff.");
        }

        private static void PreserveData(DesktopStorage storage, string snapshot)
        {
            RequireApplicationClosed();
            // The hashes are checked again here because the snapshot directory may have changed
            // since Main validated it.
            Dictionary<string, object> files = ValidateSnapshot(snapshot, null);
            foreach (string name in DataFiles)
            {
                object expected;
                if (!files.TryGetValue(name, out expected)) continue;
                string source = Within(Path.Combine(snapshot, name), snapshot), target = Within(Path.Combine(storage.Root, name), storage.Root);
                // Check immediately before the only operation that may follow a possible desktop save.  The application must not have
                // restarted and written mixed state while the snapshot is being restored.
                RequireApplicationClosed();
                // Only files that are missing or whose hash differs are copied, so data already
                // matching the snapshot is not rewritten.
                if (!File.Exists(target) || DesktopStorage.HashFile(target) != (string)expected) CopyAtomic(source, target);
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            DesktopStorage storage = new DesktopStorage(Path.Combine(localAppData, "DaldaVik", "TaltaTraStudio"));
            string programDirectory = Path.Combine(localAppData, "Programs", "TaltaTraStudio");
            bool owns;
            bool relaunch = false;
            using (new Mutex(true, MutexName, out owns))
            {
                if (!owns) return 2;
                bool installerStarted = false, applicationClosed = false;
                string version = "", snapshot = null, planDirectory = null, backupDirectory = null;
                List<string> backup = null;
                Dictionary<string, RegistryVersionValue> versionBackup = null;
                try
                {
                    if (args.Length < 1) throw new InvalidDataException("Missing update plan.");
                    // The plan must lie under UpdatesRoot\Runner; its directory holds ready.json,
                    // abandon.json and the program backup for this run.
                    string plan = Within(args[0], Path.Combine(storage.UpdatesRoot, "Runner"));
                    planDirectory = Path.GetDirectoryName(plan);
                    RequireNotAbandoned(planDirectory);
                    // The plan text is limited to 128 KiB and must declare schema 1.
                    Dictionary<string, object> data = Json.ParseObject(DesktopStorage.ReadText(plan, 128 * 1024), 128 * 1024);
                    if (!Json.NumberEquals(data, "schema", 1)) throw new InvalidDataException("Unknown update plan.");
                    UiText.Language = Field(data, "language");
                    VerifiedUpdate update = UpdateCore.VerifyManifest(Field(data, "manifest"), PublicKey());
                    version = update.Version;
                    // An equal or older version is rejected, so running the same plan again cannot
                    // reinstall it.
                    if (!update.IsNewerThan(Field(data, "sourceVersion"))) throw new InvalidDataException("Downgrades and repeated installations are not updates.");
                    object automatic;
                    // The automatic flag must be a JSON boolean; automatic set to true together
                    // with a paid release is refused.
                    if (!data.TryGetValue("automatic", out automatic) || !(automatic is bool) || ((bool)automatic && update.Paid)) throw new InvalidDataException("Paid releases cannot be installed automatically.");
                    LicenseInfo license = LicenseCore.VerifyLicense(DesktopStorage.ReadText(storage.LicensePath, 16 * 1024), PublicKey(), DesktopStorage.DeviceCode());
                    if (!update.CanInstall(license)) throw new InvalidDataException("This licence does not cover the upgrade.");
                    // The installer must come from Staging and the snapshot from Backups, each
                    // checked against links.
                    string installer = Within(Field(data, "installerPath"), Path.Combine(storage.UpdatesRoot, "Staging"));
                    UpdateCore.VerifyInstaller(update, installer);
                    snapshot = Within(Field(data, "snapshotPath"), Path.Combine(storage.UpdatesRoot, "Backups"));
                    ValidateSnapshot(snapshot, version);
                    object rawPid;
                    // JSON numbers arrive as double, so the process id must be a whole number from
                    // 1 to int.MaxValue; 1234.0 passes and 1234.5 fails.
                    if (!data.TryGetValue("mainPid", out rawPid) || !(rawPid is double) || (double)rawPid < 1 || (double)rawPid > 0x7fffffff || (double)rawPid != Math.Floor((double)rawPid)) throw new InvalidDataException("Invalid parent process.");
                    DateTime expectedStart;
                    // Only a round-trip timestamp in UTC is accepted, because it is compared with
                    // the process start time in UTC below.
                    if (!DateTime.TryParseExact(Field(data, "mainStartedUtc"), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expectedStart) || expectedStart.Kind != DateTimeKind.Utc) throw new InvalidDataException("Invalid process timestamp.");
                    Process main = null;
                    // If no process has that id, main stays null; the application counts as
                    // already exited and the identity check and wait are skipped.
                    try { main = Process.GetProcessById((int)(double)rawPid); } catch (ArgumentException) { }
                    try
                    {
                        // A start time more than one second off means the id now belongs to
                        // another process, which must not be waited on.
                        if (main != null && Math.Abs((main.StartTime.ToUniversalTime() - expectedStart).TotalSeconds) > 1.0) throw new InvalidDataException("Parent process identity changed.");
                        RequireNotAbandoned(planDirectory);
                        // ready.json is written only after the identity check and records both
                        // process ids and the verified version.
                        DesktopStorage.AtomicWrite(Path.Combine(planDirectory, "ready.json"), Json.Stringify(new Dictionary<string, object>{{"schema",1},{"ready",true},{"runnerPid",Process.GetCurrentProcess().Id},{"mainPid",(int)(double)rawPid},{"version",version}}), false);
                        if (main != null)
                        {
                            Stopwatch wait = Stopwatch.StartNew();
                            // Polling every 100 ms lets a newly written abandon.json cancel the
                            // wait; after 90000 ms the run fails.
                            while (!main.WaitForExit(100))
                            {
                                RequireNotAbandoned(planDirectory);
                                if (wait.ElapsedMilliseconds >= 90000) throw new IOException("TaltaTra Studio has not closed.");
                            }
                        }
                    }
                    finally { if (main != null) main.Dispose(); }
                    // Recovery restores program files only when this flag is set, that is, after
                    // the wait finished.
                    applicationClosed = true;
                    RequireNotAbandoned(planDirectory);
                    RequireApplicationClosed();
                    // The installer is verified again right before use, because the file could
                    // have changed during the wait.
                    UpdateCore.VerifyInstaller(update, installer);
                    backupDirectory = Path.Combine(planDirectory, "ProgramBackup");
                    backup = BackupProgram(programDirectory, backupDirectory);
                    versionBackup = BackupUninstallVersions(planDirectory);
                    RequireNotAbandoned(planDirectory);
                    RequireApplicationClosed();
                    RequireNotAbandoned(planDirectory);
                    RequireApplicationClosed();
                    int exitCode;
                    // installerStarted is set only once Process.Start has returned; from then on a
                    // failure triggers the restore of program files.
                    using (Process p = Process.Start(new ProcessStartInfo(installer, "/S") { UseShellExecute = false, CreateNoWindow = true })) { installerStarted = true; p.WaitForExit(); exitCode = p.ExitCode; }
                    // Data is reapplied before the exit code is checked, so it is restored even
                    // when the installer reports failure.
                    PreserveData(storage, snapshot);
                    // Exit codes 0 and 3010 both count as success; any other code fails the
                    // update.
                    if (exitCode != 0 && exitCode != 3010) throw new IOException("Installer exit code: " + exitCode);
                    VerifyInstalledVersion(programDirectory, version);
                    DesktopStorage.AtomicWrite(Path.Combine(storage.UpdatesRoot, "update-status.json"), Json.Stringify(new Dictionary<string, object>{{"status","complete"},{"version",version},{"completedUtc",DateTime.UtcNow.ToString("o")},{"snapshot",snapshot}}), true);
                    relaunch = true;
                }
                catch (Exception error)
                {
                    storage.LogError("Update installation", error);
                    List<Exception> recoveryErrors = new List<Exception>();
                    bool restoreProgram = false;
                    // Restoring needs the installer to have started, the wait to have finished and
                    // the application to be closed now; before the installer ran, nothing was
                    // replaced.
                    try { restoreProgram = installerStarted && applicationClosed && ApplicationClosed(); } catch (Exception e) { recoveryErrors.Add(e); }
                    if (restoreProgram)
                    {
                        // Each recovery step has its own try, so one failure does not stop the
                        // remaining steps; all errors are logged together below.
                        if (snapshot != null) try { PreserveData(storage, snapshot); } catch (Exception e) { recoveryErrors.Add(e); }
                        // The mutex is checked again before each file, so restoring stops
                        // replacing files once the application starts.
                        if (backup != null) foreach (string name in backup) try { RequireApplicationClosed(); CopyAtomic(Within(Path.Combine(backupDirectory, name), backupDirectory), Within(Path.Combine(programDirectory, name), programDirectory)); } catch (Exception e) { recoveryErrors.Add(e); }
                        try { RestoreUninstallVersions(versionBackup); } catch (Exception e) { recoveryErrors.Add(e); }
                    }
                    // The failed status keeps the snapshot path, or an empty string if no snapshot
                    // was validated.
                    try { DesktopStorage.AtomicWrite(Path.Combine(storage.UpdatesRoot, "update-status.json"), Json.Stringify(new Dictionary<string,object>{{"status","failed"},{"version",version},{"snapshot",snapshot ?? ""},{"error",error.Message}}), true); } catch (Exception e) { recoveryErrors.Add(e); }
                    if (recoveryErrors.Count > 0) storage.LogError("Update recovery", new AggregateException(recoveryErrors));
                    // The message shows the data directory path after the localized text, whether
                    // or not the restore worked.
                    MessageBox.Show(NativeText.S("Das Update konnte nicht installiert werden. Die vorherigen Programmdateien und Reisedaten wurden, soweit vorhanden, wiederhergestellt. Details: ", "The update could not be installed. Previous application files and travel data were restored where available. Details: ", "La mise à jour n’a pas pu être installée. Les anciens fichiers et données ont été restaurés lorsqu’ils étaient disponibles. Détails : ", "Impossibile installare l’aggiornamento. I file e i dati precedenti sono stati ripristinati se disponibili. Dettagli: ") + storage.Root, "TaltaTra Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
            }

            // Launch after releasing the unique updater mutex.  A later app instance must not be rejected by this
            // temporary helper while the newly installed application is becoming ready.
            if (relaunch) Process.Start(new ProcessStartInfo(Path.Combine(programDirectory, "TaltaTraStudio.exe")) { UseShellExecute = false });
            return 0;
        }
    }
}
