using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaltaTra.Tests
{
    // A key pair made in the test run; the program's embedded public key has no private half anywhere.
    internal static class TestKeys
    {
        private static readonly Lazy<RSACryptoServiceProvider> Pair = new Lazy<RSACryptoServiceProvider>(() => LicenseCore.NewRsa(3072));
        internal static string Private { get { return Pair.Value.ToXmlString(true); } }
        internal static string Public { get { return Pair.Value.ToXmlString(false); } }
    }

    internal sealed class TempFolder : IDisposable
    {
        internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "taltatra-test-" + Guid.NewGuid().ToString("N"));
        internal TempFolder() { Directory.CreateDirectory(Path); }
        internal string File(string name) { return System.IO.Path.Combine(Path, name); }
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }

    internal static class Dialogs
    {
        // Runs action while a timer closes every window it opens (message boxes), returning the captions seen.
        internal static string Dismissing(Action action)
        {
            string seen = "";
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in new System.Collections.ArrayList(Application.OpenForms)) { seen += form.Text + "|"; form.Close(); }
                };
                timer.Start();
                action();
            }
            return seen;
        }
    }
}
