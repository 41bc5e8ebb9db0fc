/*
 * Keeps an optional app password as a salted PBKDF2-SHA256 hash in a JSON file in the data folder.
 * The password counts as set whenever that file exists. Matches reads the file back, checks its
 * fields, recomputes the hash with the stored salt and iteration count, and compares the two
 * results. Change checks the current password first, then either deletes the file or writes a
 * fresh salt and hash. The unlock and change dialogs are built by small helpers that append rows
 * to one single-column layout, so rows appear in the order they are added. Their OK handlers call
 * Matches or Change and show the UiText key carried in any exception's message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TaltaTra
{
    /// <summary>
    /// App password: a salted PBKDF2 hash in app-password.json in the data folder.
    /// </summary>
    internal sealed class PasswordProtection
    {
        /// <summary>
        /// Used for every new hash. Matches accepts any stored count from 10,000 to 10,000,000, so
        /// a file written with a different count still verifies.
        /// </summary>
        private const int Iterations = 100000;
        private readonly string path;

        internal PasswordProtection(string dataRoot) { path = Path.Combine(dataRoot, "app-password.json"); }

        /// <summary>
        /// A damaged file still counts as enabled, so the unlock dialog still appears and Matches
        /// fails with password.corrupt, which keeps access locked rather than open.
        /// </summary>
        internal bool Enabled { get { return File.Exists(path); } }

        /// <summary>
        /// Returns true at once when no password file exists; otherwise returns whether the unlock
        /// dialog ended with the right password.
        /// </summary>
        internal bool EnsureUnlocked(IWin32Window owner) { return Unlock(owner); }

        /// <summary>
        /// Shows the same unlock dialog as EnsureUnlocked and returns its result.
        /// </summary>
        internal bool Lock(IWin32Window owner) { return Unlock(owner); }

        private static byte[] Hash(string password, byte[] salt, int iterations)
        {
            // The 32-byte output is what Matches expects: it refuses a stored hash of any other
            // length and compares exactly 32 bytes.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256)) return pbkdf2.GetBytes(32);
        }

        // True for the right password; a missing, damaged or unreadable file throws password.corrupt.
        internal bool Matches(string password)
        {
            try
            {
                Dictionary<string, object> data = Json.ParseObject(DesktopStorage.ReadText(path, 4096), 4096);
                object salt, hash, iterations;
                // The JSON parser gives the iteration count back as a double, so anything else, a
                // missing salt or hash, a schema other than 1, or a count outside
                // 10,000..10,000,000 is treated as a damaged file.
                if (!Json.NumberEquals(data, "schema", 1) || !data.TryGetValue("salt", out salt) || !data.TryGetValue("hash", out hash) || !data.TryGetValue("iterations", out iterations) || !(iterations is double) || (double)iterations < 10000 || (double)iterations > 10000000)
                    throw new InvalidDataException();
                // A null password becomes the empty string, so a null input is checked as a wrong
                // password instead of making PBKDF2 throw and being reported as corruption.
                byte[] expected = Convert.FromBase64String((string)hash), actual = Hash(password ?? "", Convert.FromBase64String((string)salt), (int)(double)iterations);
                // Without this check, a shorter stored hash would make the 32-byte loop index past
                // its end, and a longer one would have its extra bytes ignored.
                if (expected.Length != 32) throw new InvalidDataException();
                int difference = 0;
                // Every byte pair is XORed and ORed into one value, and the loop always runs all
                // 32 bytes. For example, 0x5A against 0x5B leaves 0x01, and later equal bytes
                // cannot clear it. The running time therefore does not depend on where the first
                // difference is.
                for (int i = 0; i < 32; i++) difference |= expected[i] ^ actual[i];
                return difference == 0;
            }
            catch (Exception) { throw new InvalidDataException("password.corrupt"); }
        }

        // Sets, changes (current password needed) or turns off the password; refusals throw their UiText key.
        internal void Change(string current, string password, string confirm, bool disable)
        {
            // Even turning protection off needs the right current password. A damaged file makes
            // Matches throw InvalidDataException, and that exception leaves Change unchanged.
            if (Enabled && !Matches(current)) throw new InvalidOperationException("password.wrong");
            if (!disable)
            {
                // A valid new password has 8 to 1024 characters and is not all whitespace. "kurz"
                // (4 characters) and ten spaces (which trim to 0) both fail. The 1024 limit
                // matches the text boxes' MaxLength.
                if (password == null || password.Length < 8 || password.Length > 1024 || password.Trim().Length == 0) throw new InvalidOperationException("password.invalid");
                // The mismatch check runs only after the validity check, so a too-short pair
                // reports password.invalid even if the two entries differ.
                if (password != confirm) throw new InvalidOperationException("password.mismatch");
            }
            // The refusals above sit outside this try, so their keys reach the caller unchanged.
            // Any failure while deleting or writing becomes password.saveFailed.
            try
            {
                if (disable) { File.Delete(path); return; }
                // A new random salt is made on every save, so setting the same password twice
                // gives two different stored hashes.
                byte[] salt = new byte[32];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
                // The fields written here are the ones Matches reads back (schema, iterations,
                // salt, hash). The algorithm label is stored but never checked.
                DesktopStorage.AtomicWrite(path, Json.Stringify(new Dictionary<string, object> { { "schema", 1 }, { "algorithm", "PBKDF2-SHA256" }, { "iterations", Iterations }, { "salt", Convert.ToBase64String(salt) }, { "hash", Convert.ToBase64String(Hash(password, salt, Iterations)) } }), false);
            }
            catch (Exception) { throw new IOException("password.saveFailed"); }
        }

        private bool Unlock(IWin32Window owner)
        {
            if (!Enabled) return true;
            // Controls[0] below is the TableLayoutPanel that Dialog adds as the form's only
            // control.
            using (var dialog = Dialog(UiText.T("password.unlock.title")))
            {
                var layout = (TableLayoutPanel)dialog.Controls[0];
                Add(layout, new Label { Text = UiText.T("password.unlock.hint"), AutoSize = true });
                TextBox password = Field(layout, null);
                Label status = Status(layout);
                Button ok = Buttons(dialog, layout, UiText.T("password.unlock.action"));
                // A wrong password leaves the dialog open with a message and the text selected, so
                // the user can type again straight away.
                ok.Click += delegate
                {
                    try
                    {
                        // Setting DialogResult closes the modal dialog, so ShowDialog below
                        // returns OK.
                        if (Matches(password.Text)) { dialog.DialogResult = DialogResult.OK; return; }
                        status.Text = UiText.T("password.wrong");
                        password.SelectAll();
                        password.Focus();
                    }
                    catch (InvalidDataException error) { status.Text = UiText.T(error.Message); ok.Enabled = false; }
                };
                // Cancel, Esc or closing the window gives a result other than OK, so the app stays
                // locked.
                return dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }

        internal void ChangePassword(IWin32Window owner)
        {
            // The password state is read once and fixes the title, whether a current-password
            // field exists, and whether the disable box is shown.
            bool enabled = Enabled;
            using (var dialog = Dialog(UiText.T(enabled ? "password.change.title" : "password.setup.title")))
            {
                var layout = (TableLayoutPanel)dialog.Controls[0];
                // When no password is set, this stays null and Change receives null for the
                // current password. Change does not check it in that case.
                TextBox current = enabled ? Field(layout, UiText.T("password.current")) : null;
                TextBox password = Field(layout, UiText.T("password.new"));
                TextBox confirm = Field(layout, UiText.T("password.confirm"));
                Add(layout, new Label { Text = UiText.T("password.minimum"), AutoSize = true });
                var show = new CheckBox { Text = UiText.T("password.show"), AutoSize = true };
                Add(layout, show);
                // The disable box is hidden during first setup, so it stays unchecked and Change
                // always sets a new password then.
                var disable = new CheckBox { Text = UiText.T("password.disable"), AutoSize = true, Visible = enabled };
                Add(layout, disable);
                Label status = Status(layout);
                // current may be null, so it is skipped when showing or hiding the typed
                // characters.
                show.CheckedChanged += delegate { foreach (TextBox box in new[] { current, password, confirm }) if (box != null) box.UseSystemPasswordChar = !show.Checked; };
                // Disabling greys out the new-password fields; Change ignores their contents when
                // disable is true.
                disable.CheckedChanged += delegate { password.Enabled = confirm.Enabled = !disable.Checked; };
                Button ok = Buttons(dialog, layout, UiText.T("common.save"));
                ok.Click += delegate
                {
                    try
                    {
                        // Any refusal, including password.corrupt from a damaged file, appears as
                        // a message and leaves the dialog open for another try.
                        Change(current == null ? null : current.Text, password.Text, confirm.Text, disable.Checked);
                        MessageBox.Show(dialog, UiText.T("password.changed"), UiText.T("app.title"));
                        dialog.DialogResult = DialogResult.OK;
                    }
                    catch (Exception error) { status.Text = UiText.T(error.Message); }
                };
                // The result is not used; callers can read Enabled afterwards to see what changed.
                dialog.ShowDialog(owner);
            }
        }

        private static Form Dialog(string title)
        {
            // The window has a fixed 480x430 client area and cannot be resized, minimized or
            // maximized.
            var dialog = new Form { Text = title, ClientSize = new Size(480, 430), StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10F), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = true };
            // With one column at 100 percent, each control added later gets its own full-width
            // row.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            dialog.Controls.Add(layout);
            return dialog;
        }

        private static void Add(TableLayoutPanel layout, Control control)
        {
            control.Margin = new Padding(3, 4, 3, 4);
            if (control is TextBox) control.Dock = DockStyle.Fill;
            // 430 pixels fits inside the 440 that remain after 20 pixels of padding on each side
            // of the 480-wide client area, so long label text wraps instead of being cut off.
            if (control is Label) control.MaximumSize = new Size(430, 0);
            layout.Controls.Add(control);
        }

        private static TextBox Field(TableLayoutPanel layout, string caption)
        {
            // The unlock dialog passes null, so it gets a bare text box under its hint label.
            if (caption != null) Add(layout, new Label { Text = caption, AutoSize = true });
            var box = new TextBox { UseSystemPasswordChar = true, MaxLength = 1024 };
            Add(layout, box);
            return box;
        }

        private static Label Status(TableLayoutPanel layout)
        {
            // Starts empty; the OK handlers write refusal messages into it.
            var status = new Label { AutoSize = true, ForeColor = Color.FromArgb(160, 40, 30) };
            Add(layout, status);
            return status;
        }

        private static Button Buttons(Form dialog, TableLayoutPanel layout, string action)
        {
            var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
            var ok = new Button { Text = action, AutoSize = true };
            // Cancel has its own DialogResult, so it closes the form without a handler. OK has
            // none, so it closes the form only when its click handler sets DialogResult.
            var cancel = new Button { Text = UiText.T("common.cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            row.Controls.Add(ok);
            row.Controls.Add(cancel);
            Add(layout, row);
            // Enter presses OK and Esc presses Cancel.
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            return ok;
        }
    }
}
