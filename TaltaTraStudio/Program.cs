/*
 * Runs the desktop app's startup sequence. It first refuses to start while an update-runner mutex
 * exists, then holds a single-instance mutex for the whole session. Inside that mutex it loads the
 * saved language, requires the password unlock, takes a startup snapshot and checks the licence
 * file. A licence that fails or does not cover this version leads to the activation dialog
 * instead. The update-runner check is repeated at each step that might have waited on the user,
 * and the main window only opens once all checks pass.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace TaltaTra
{
    internal static class Program
    {
        internal const string Version = "1.1.17";
        internal static string Provider { get { return UiText.T("provider.contact"); } }

        /// <summary>
        /// Reads the embedded key resource as text, which is passed to licence verification.
        /// </summary>
        internal static string PublicKey() { using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("TaltaTra.PublicKey")) using (var reader = new StreamReader(input)) return reader.ReadToEnd(); }

        /// <summary>
        /// Copies the whole embedded resource stream into memory and returns its bytes.
        /// </summary>
        internal static byte[] AppHtml()
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("TaltaTra.App"))
            using (var buffer = new MemoryStream()) { input.CopyTo(buffer); return buffer.ToArray(); }
        }

        /// <summary>
        /// Opening the named mutex only succeeds while another process holds it, so success means
        /// an update is running; the handle is released at once. Only the not-found exception is
        /// caught, so any other exception reaches Main's handler.
        /// </summary>
        private static bool UpdateRunnerActive()
        {
            try
            {
                using (Mutex.OpenExisting(@"Local\DaldaVik.TaltaTraStudio.UpdateRunner"))
                    return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
        }

        [STAThread]
        internal static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Per-user local data folder shared by storage and password protection.
            string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaldaVik", "TaltaTraStudio");
            try
            {
                // The message is fixed and multilingual because the saved language has not been
                // loaded yet.
                if (UpdateRunnerActive())
                {
                    MessageBox.Show("TaltaTra Studio Update: Bitte warten / Please wait / Veuillez patienter / Attendere.");
                    return;
                }
                bool created;
                // The mutex lives until Application.Run returns, so a second launch sees created
                // == false for the whole session.
                using (new Mutex(true, @"Local\DaldaVik.TaltaTraStudio", out created))
                {
                    if (!created)
                    {
                        MessageBox.Show(UiText.T("TaltaTra Studio ist bereits geöffnet."), "TaltaTra Studio");
                        return;
                    }
                    // Re-checked after taking the instance mutex, in case an update runner started
                    // in between.
                    if (UpdateRunnerActive()) return;
                    var storage = new DesktopStorage(basePath);
                    // The language is set before the password prompt so the prompt appears in the
                    // saved language.
                    UiText.Language = storage.Language();
                    var password = new PasswordProtection(basePath);
                    // A false result from unlocking ends startup without opening anything.
                    if (!password.EnsureUnlocked(null)) return;
                    storage.EnsureStartupSnapshot(Version);
                    storage.SetLanguage(UiText.Language);
                    string device = DesktopStorage.DeviceCode();
                    LicenseInfo licence = null;
                    // Reading is capped at 16384 characters. Any verification exception, or a
                    // licence that does not allow this version, leaves licence null and so falls
                    // through to activation.
                    if (File.Exists(storage.LicensePath))
                    {
                        try
                        {
                            licence = LicenseCore.VerifyLicense(DesktopStorage.ReadText(storage.LicensePath, 16384), PublicKey(), device);
                            if (!LicenseCore.CanUseVersion(licence, Version)) licence = null;
                        }
                        catch
                        {
                        }
                    }
                    if (licence == null)
                    {
                        using (var activation = new ActivationForm(storage, device, true))
                        {
                            // Cancelling activation exits the application.
                            if (activation.ShowDialog() != DialogResult.OK) return;
                            licence = activation.ActiveLicense;
                        }
                    }
                    // Final check before the main window, because the dialogs above may have been
                    // open for some time.
                    if (UpdateRunnerActive()) return;
                    Application.Run(new MainForm(storage, device, licence, password));
                }
            }
            catch (Exception ex)
            {
                // Any startup failure is shown with its message passed through UiText.T for
                // translation.
                MessageBox.Show(UiText.T(ex.Message), "TaltaTra Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
