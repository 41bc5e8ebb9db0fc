/*
 * Tests DesktopStorage: saving and loading travel data, falling back to the .bak copy when the
 * data file is damaged, checking backup shape and size, preferences with their own .bak fallback,
 * and snapshots taken before a new version starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TaltaTra.Tests
{
    public class StorageTests
    {
        private static Dictionary<string, object> Backup(string name)
        {
            var person = new Dictionary<string, object> { { "name", name }, { "destination", "Lissabon" }, { "quantity", 2 }, { "print", true } };
            // A minimal valid backup: a version plus state.persons holding one person.
            return new Dictionary<string, object> { { "version", "1.1.17" }, { "state", new Dictionary<string, object> { { "persons", new List<object> { person } } } } };
        }

        private static string FirstName(object backup)
        {
            var state = (Dictionary<string, object>)((Dictionary<string, object>)backup)["state"];
            return (string)((Dictionary<string, object>)((List<object>)state["persons"])[0])["name"];
        }

        [Fact]
        public void TravelDataComesBackAndADamagedFileIsRecoveredFromBak()
        {
            using (var folder = new TempFolder())
            {
                var storage = new DesktopStorage(folder.Path) { Isolated = true };
                // With no data file yet, loading returns null.
                Assert.Null(storage.LoadBackup());
                storage.SaveBackup(Backup("Anna"));
                // The second save leaves the first one ("Anna") in the .bak copy used below.
                storage.SaveBackup(Backup("Beat"));
                Assert.Equal("Beat", FirstName(storage.LoadBackup()));
                // Truncated JSON makes the data file unreadable.
                File.WriteAllText(storage.DataPath, "{\"state\":");
                object recovered = null;
                // Loading shows a recovery dialog, returns the older backup from .bak, and leaves
                // the damaged file unchanged.
                string seen = Dialogs.Dismissing(() => recovered = storage.LoadBackup());
                Assert.Equal("Anna", FirstName(recovered));
                Assert.Contains(UiText.T("storage.recoveryTitle"), seen);
                Assert.Equal("{\"state\":", File.ReadAllText(storage.DataPath));
            }
        }

        [Fact]
        public void DamagedFileWithoutBakIsReportedWithItsPath()
        {
            using (var folder = new TempFolder())
            {
                var storage = new DesktopStorage(folder.Path) { Isolated = true };
                // "[]" is valid JSON but not an object. With no .bak to fall back on, the error
                // message includes the file path.
                File.WriteAllText(storage.DataPath, "[]");
                var error = Assert.Throws<InvalidDataException>(() => storage.LoadBackup());
                Assert.Contains(storage.DataPath, error.Message);
            }
        }

        [Fact]
        public void CheckBackupRefusesWhatIsNoTravelData()
        {
            // A missing state object, and persons that is not a list, are refused with different
            // messages.
            Assert.Equal("Keine TaltaTra-Sicherung.", Assert.Throws<InvalidDataException>(() => DesktopStorage.CheckBackup(new Dictionary<string, object> { { "persons", new List<object>() } })).Message);
            Assert.Equal("Ungültige Reisedaten.", Assert.Throws<InvalidDataException>(() => DesktopStorage.CheckBackup(new Dictionary<string, object> { { "state", new Dictionary<string, object> { { "persons", "Anna" } } } })).Message);
            // A name of 8,000,001 characters pushes the backup past the 8 MB limit.
            var big = Backup(new string('x', 8000001));
            Assert.Equal("Die Sicherung ist zu gross (maximal 8 MB).", Assert.Throws<InvalidDataException>(() => DesktopStorage.CheckBackup(big)).Message);
            Assert.Throws<InvalidDataException>(() => new DesktopStorage(Path.GetTempPath()).SaveBackup("kein Objekt"));
        }

        [Fact]
        public void PreferencesAreKeptAndFallBackToBak()
        {
            using (var folder = new TempFolder())
            {
                var storage = new DesktopStorage(folder.Path) { Isolated = true };
                Assert.Equal("notify", storage.UpdateMode());
                storage.SavePreference("updateMode", "auto");
                storage.SetLanguage("fr");
                storage.SetOneDrivePath(folder.File("TaltaTra-Daten.json"));
                Assert.Equal("auto", storage.UpdateMode());
                Assert.Equal("fr", storage.Language());
                Assert.Equal("TaltaTra-Daten.json", ((Dictionary<string, object>)storage.OneDriveStatus())["name"]);
                storage.SavePreference("updateMode", "sofort");
                // An unknown update mode ("sofort") reads back as the default, notify.
                Assert.Equal("notify", storage.UpdateMode());
                File.WriteAllText(storage.PreferencesPath, "{");
                // With the preferences file damaged, the values still come from its .bak copy.
                Assert.Equal("fr", storage.Language());
                File.WriteAllText(storage.PreferencesPath + ".bak", "{");
                // When both the file and its .bak are damaged, reading preferences throws.
                Assert.Throws<InvalidDataException>(() => storage.Preferences());
            }
        }

        [Fact]
        public void StartupSnapshotIsTakenOncePerNewVersionWhenDataExists()
        {
            using (var folder = new TempFolder())
            {
                var storage = new DesktopStorage(folder.Path) { Isolated = true };
                string backups = Path.Combine(storage.UpdatesRoot, "Backups");
                // No snapshot is taken while no travel data exists.
                storage.EnsureStartupSnapshot("1.1.17");
                Assert.False(Directory.Exists(backups));
                storage.SaveBackup(Backup("Anna"));
                // Even with data, no snapshot is taken here.
                storage.EnsureStartupSnapshot("1.1.17");
                Assert.False(Directory.Exists(backups));
                // A snapshot folder named before-1.2.0-... is created. It holds a copy of the data
                // with the same hash, and a snapshot.json that records that hash.
                storage.EnsureStartupSnapshot("1.2.0");
                string snapshot = Assert.Single(Directory.GetDirectories(backups));
                Assert.StartsWith("before-1.2.0-", Path.GetFileName(snapshot));
                Assert.Equal(DesktopStorage.HashFile(storage.DataPath), DesktopStorage.HashFile(Path.Combine(snapshot, "Reisedaten.json")));
                Assert.Contains(DesktopStorage.HashFile(storage.DataPath), File.ReadAllText(Path.Combine(snapshot, "snapshot.json")));
                // A second call for the same version adds no second snapshot.
                storage.EnsureStartupSnapshot("1.2.0");
                Assert.Single(Directory.GetDirectories(backups));
            }
        }
    }
}
