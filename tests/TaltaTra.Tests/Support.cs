using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaltaTra.Tests
{
    // A key pair made in the test run; the program's embedded public key has no private half anywhere.
    internal static class TestKeys
    {
        /// <summary>
        /// The 3072-bit key is made once per run and shared by every test that signs.
        /// </summary>
        private static readonly Lazy<RSACryptoServiceProvider> Pair = new Lazy<RSACryptoServiceProvider>(() => LicenseCore.NewRsa(3072));
        internal static string Private { get { return Pair.Value.ToXmlString(true); } }
        internal static string Public { get { return Pair.Value.ToXmlString(false); } }
    }

    internal sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each instance's folder apart from earlier runs and other tests.
        /// </summary>
        internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "taltatra-test-" + Guid.NewGuid().ToString("N"));
        internal TempFolder() { Directory.CreateDirectory(Path); }
        internal string File(string name) { return System.IO.Path.Combine(Path, name); }
        /// <summary>
        /// Deletion is best effort; a file still held open must not fail a test that already
        /// passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }

    // All windows of the tests live on one thread, as in the program: Mono's WinForms marshals await continuations
    // to the thread that first used it.
    internal static class Ui
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui()
        {
            // A single STA background thread runs queued actions in order. As a background thread
            // it does not keep the test run alive.
            var thread = new Thread(() => { foreach (Action action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        internal static void Run(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // The exception is caught on the UI thread and rethrown in the caller, keeping its
                // original stack trace.
                Work.Add(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    internal static class Dialogs
    {
        // Runs action on the UI thread while a timer closes every window it opens (message boxes), returning the captions seen.
        internal static string Dismissing(Action action)
        {
            string seen = "";
            Ui.Run(() =>
            {
                // This timer ticks on the UI thread, and only while a message loop runs, such as
                // inside a modal message box. It checks every 200 ms.
                using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    timer.Tick += delegate
                    {
                        // OpenForms is copied first because Close removes forms from it during the
                        // loop.
                        foreach (Form form in new System.Collections.ArrayList(Application.OpenForms)) { seen += form.Text + "|"; form.Close(); }
                    };
                    timer.Start();
                    action();
                }
            });
            return seen;
        }
    }
}
