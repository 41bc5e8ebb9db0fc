/*
 * Tests the password lifecycle: setting, checking, changing and turning off the password, the
 * order in which refusals are reported, and that a damaged password file keeps the app locked.
 */
using System;
using System.IO;
using Xunit;

namespace TaltaTra.Tests
{
    public class PasswordTests
    {
        [Fact]
        public void PasswordIsSetChangedAndTurnedOff()
        {
            using (var folder = new TempFolder())
            {
                var protection = new PasswordProtection(folder.Path);
                Assert.False(protection.Enabled);
                Assert.True(protection.EnsureUnlocked(null));
                protection.Change(null, "Reise-2026", "Reise-2026", false);
                Assert.True(new PasswordProtection(folder.Path).Enabled);
                // The password file must not contain the password in plain text.
                Assert.DoesNotContain("Reise-2026", File.ReadAllText(folder.File("app-password.json")));
                Assert.True(protection.Matches("Reise-2026"));
                // Matching is case-sensitive: only the first letter differs here.
                Assert.False(protection.Matches("reise-2026"));
                protection.Change("Reise-2026", "Koffer und Etikett", "Koffer und Etikett", false);
                Assert.True(protection.Matches("Koffer und Etikett"));
                Assert.False(protection.Matches("Reise-2026"));
                // Turning protection off takes empty new fields, because Change skips their checks
                // when disabling.
                protection.Change("Koffer und Etikett", "", "", true);
                Assert.False(protection.Enabled);
                Assert.False(File.Exists(folder.File("app-password.json")));
            }
        }

        [Fact]
        public void RefusedChangesKeepThePreviousPassword()
        {
            using (var folder = new TempFolder())
            {
                var protection = new PasswordProtection(folder.Path);
                // With no password set yet, the current password is not checked, but the new one
                // must still be valid.
                Assert.Equal("password.invalid", Assert.Throws<InvalidOperationException>(() => protection.Change(null, "kurz", "kurz", false)).Message);
                protection.Change(null, "Reise-2026", "Reise-2026", false);
                var refusals = new[]
                {
                    new[] { "Reise-2026", "Neues-Passwort", "Neues-Passw0rt", "password.mismatch" },
                    new[] { "Reise-2026", "1234567", "1234567", "password.invalid" },
                    new[] { "Reise-2026", "          ", "          ", "password.invalid" },
                    new[] { "Reise-2026", new string('x', 1025), new string('x', 1025), "password.invalid" },
                    new[] { "falsch-2026", "Neues-Passwort", "Neues-Passwort", "password.wrong" }
                };
                // Each row gives current, new and confirm passwords and the expected key. The last
                // row has a valid new pair, so a wrong current password is the only reason for
                // refusal.
                foreach (string[] r in refusals)
                    Assert.Equal(r[3], Assert.Throws<InvalidOperationException>(() => protection.Change(r[0], r[1], r[2], false)).Message);
                // Turning protection off also needs the right current password.
                Assert.Equal("password.wrong", Assert.Throws<InvalidOperationException>(() => protection.Change("falsch-2026", null, null, true)).Message);
                Assert.True(protection.Matches("Reise-2026"));
            }
        }

        [Fact]
        public void DamagedPasswordFileKeepsAccessLocked()
        {
            using (var folder = new TempFolder())
            {
                // The file has a salt but no hash or iterations, so it exists (Enabled is true)
                // but cannot be checked.
                File.WriteAllText(folder.File("app-password.json"), "{\"schema\":1,\"salt\":\"AAAA\"}");
                var protection = new PasswordProtection(folder.Path);
                Assert.True(protection.Enabled);
                Assert.Equal("password.corrupt", Assert.Throws<InvalidDataException>(() => protection.Matches("Reise-2026")).Message);
                // The damaged file also blocks turning protection off, because Change first calls
                // Matches, which throws.
                Assert.Throws<InvalidDataException>(() => protection.Change("Reise-2026", "", "", true));
                bool unlocked = true;
                // The unlock dialog is shown and dismissed; it returns false, and the file stays
                // in place.
                string seen = Dialogs.Dismissing(() => unlocked = protection.EnsureUnlocked(null));
                Assert.False(unlocked);
                Assert.Contains(UiText.T("password.unlock.title"), seen);
                Assert.True(File.Exists(folder.File("app-password.json")));
            }
        }
    }
}
