/*
 * Runs the real MainForm with its WebView2 page and drives the page through injected scripts. The
 * first test adds a person, checks the OneDrive status, prints in fold mode to the CUPS queue
 * "PDF" and triggers a label-overflow warning. After the window closes, it checks the saved data,
 * the new PDF file, and that no process is still using the WebView2 profile folder. The second
 * test shows that stored data the page rejects is left byte for byte on close. Until polls a
 * script until its JSON result satisfies a condition.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace TaltaTra.Tests
{
    // The main window as the program runs it: the page in Chromium (stubs/WebView2), the demo, CUPS queue "PDF".
    public class MainWindowTests
    {
        private const string Device = "TT-0000-1111-2222-3333-4444-5555-6666-7777";

        /// <summary>
        /// Tries up to 300 times, 100 ms apart (about 30 seconds plus script time), and only once
        /// CoreWebView2 exists. ExecuteScriptAsync returns JSON, so strings arrive quoted and an
        /// empty status reads as "\"\"". On timeout, the exception names the script and the last
        /// value seen.
        /// </summary>
        private static async Task<string> Until(WebView2 web, string script, Func<string, bool> done)
        {
            string value = null;
            for (int i = 0; i < 300; i++)
            {
                if (web.CoreWebView2 != null && done(value = await web.CoreWebView2.ExecuteScriptAsync(script))) return value;
                await Task.Delay(100);
            }
            throw new TimeoutException(script + " -> " + value);
        }

        [Fact]
        public void PageKeepsPeoplePrintsAndSavesOnClose()
        {
            using (var folder = new TempFolder())
            {
                var storage = new DesktopStorage(Path.Combine(folder.Path, "Data")) { Isolated = true };
                // Check is run for Device before the form opens; the page is later expected to
                // show DEMO and the device code.
                new TrialStore(storage.Root, Device).Check(DateTime.UtcNow, true);
                string pdfs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
                // The files already in ~/PDF are counted, so later exactly one new file can be
                // expected from the print.
                int printed = Directory.Exists(pdfs) ? Directory.GetFiles(pdfs).Length : 0;
                Exception failure = null;
                string printStatus = null, overflowStatus = null, answer = null;
                Ui.Run(() =>
                {
                    var form = new MainForm(storage, Device, null);
                    var web = form.Controls.OfType<WebView2>().Single();
                    // Every 300 ms, presses the AcceptButton of any other open form. This confirms
                    // the printer dialog without a user.
                    var printerDialog = new Timer { Interval = 300 };
                    printerDialog.Tick += delegate
                    {
                        foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
                            if (dialog != form && dialog.AcceptButton != null) ((Button)dialog.AcceptButton).PerformClick();
                    };
                    form.Shown += async delegate
                    {
                        try
                        {
                            // The same script defines the f helper and reads the info text. Until
                            // the ready flag is true, the && expression yields false, whose JSON
                            // has neither DEMO nor the device.
                            await Until(web, "window.f = id => document.getElementById(id); window.__TALTATRA_READY__ === true && document.getElementById('info').textContent", v => v.Contains("DEMO") && v.Contains(Device));
                            await web.CoreWebView2.ExecuteScriptAsync("f('name').value = 'Anna Muster'; f('destination').value = 'Lissabon'; f('quantity').value = 2; f('add').click();");
                            // The click yields no useful value, so the condition accepts anything;
                            // this only waits until the script can run.
                            await Until(web, "document.querySelector('[data-action=\"onedrive.status\"]').click()", v => true);
                            answer = await Until(web, "f('status').textContent", v => v != "\"\"");
                            await web.CoreWebView2.ExecuteScriptAsync("f('printMode').value = 'fold'; f('printMode').dispatchEvent(new Event('change'));");
                            printerDialog.Start();
                            // The status is cleared before clicking Print, so the wait below sees
                            // only text produced by this print.
                            await web.CoreWebView2.ExecuteScriptAsync("f('status').textContent = ''; document.querySelector('[data-action=\"print\"]').click();");
                            printStatus = await Until(web, "f('status').textContent", v => v != "\"\"");
                            // "Muster " repeated 20 times makes the name too long for its label.
                            // The saved data below still contains it, so the person is added even
                            // though printing warns.
                            await web.CoreWebView2.ExecuteScriptAsync("f('status').textContent = ''; f('name').value = 'Anna ' + 'Muster '.repeat(20); f('add').click(); document.querySelector('[data-action=\"print\"]').click();");
                            overflowStatus = await Until(web, "f('status').textContent", v => v != "\"\"");
                            printerDialog.Stop();
                            // The data file is deleted before Close, so the file read afterwards
                            // can only have come from the save on close.
                            File.Delete(storage.DataPath);
                        }
                        catch (Exception error) { failure = error; }
                        // Runs after both success and failure, so Application.Run returns and the
                        // assertions can report.
                        form.Close();
                    };
                    Application.Run(form);
                    printerDialog.Dispose();
                });
                Assert.Null(failure);
                Assert.Equal("\"Keine OneDrive-Datei festgelegt.\"", answer);
                Assert.Equal("\"Druckauftrag gesendet an PDF\"", printStatus);
                Assert.Contains("zu lang für sein Etikett", overflowStatus);
                string data = File.ReadAllText(storage.DataPath);
                Assert.Contains("\"name\":\"Anna Muster\",\"address\":\"\",\"phone\":\"\",\"email\":\"\",\"destination\":\"Lissabon\",\"quantity\":2", data);
                Assert.Contains("\"printMode\":\"fold\"", data);
                Assert.Contains("Muster Muster", data);
                // Waits up to 10 seconds for the print job to produce a new file in ~/PDF.
                for (int i = 0; i < 100 && (!Directory.Exists(pdfs) || Directory.GetFiles(pdfs).Length == printed); i++) System.Threading.Thread.Sleep(100);
                Assert.Equal(printed + 1, Directory.GetFiles(pdfs).Length);
                string profile = Path.Combine(storage.Root, "WebView2");
                // Scans each /proc entry's command line for the profile folder; no process using
                // it may still be running after close. Processes that exit during the scan raise
                // IOException and are skipped.
                Assert.DoesNotContain(Directory.GetDirectories("/proc").Where(p => File.Exists(Path.Combine(p, "cmdline"))), p => { try { return File.ReadAllText(Path.Combine(p, "cmdline")).Contains(profile); } catch (IOException) { return false; } });
            }
        }

        // Stored data that the page refuses stays as it is on close, for its recovery.
        [Fact]
        public void DataThePageCannotLoadIsKeptOnClose()
        {
            using (var folder = new TempFolder())
            {
                var storage = new DesktopStorage(Path.Combine(folder.Path, "Data")) { Isolated = true };
                new TrialStore(storage.Root, Device).Check(DateTime.UtcNow, true);
                // Uses "people" at the top level instead of a state object, which the page refuses
                // as not being a valid backup.
                const string stored = "{\"version\":\"1.1.17\",\"people\":[{\"name\":\"Anna Muster\"}]}";
                File.WriteAllText(storage.DataPath, stored);
                Exception failure = null;
                string status = null;
                Ui.Run(() =>
                {
                    var form = new MainForm(storage, Device, null);
                    var web = form.Controls.OfType<WebView2>().Single();
                    form.Shown += async delegate
                    {
                        try { status = await Until(web, "window.__TALTATRA_READY__ === true && document.getElementById('status').textContent", v => v.StartsWith("\"")); }
                        catch (Exception error) { failure = error; }
                        form.Close();
                    };
                    Application.Run(form);
                });
                Assert.Null(failure);
                Assert.Equal("\"Keine gültige TaltaTra-Sicherung.\"", status);
                // The refused file must still be exactly as written, so it can be recovered.
                Assert.Equal(stored, File.ReadAllText(storage.DataPath));
            }
        }
    }
}
