/*
 * Tests the update chain: signing a manifest for an installer file, verifying it only with the
 * matching public key, packing and importing offline packages, checking and downloading over
 * HTTPS, and running the separate updater process against a plan it cannot verify. Each test works
 * inside its own TempFolder. TestKeys supplies the signing pair, and Program.PublicKey() serves as
 * a key the manifests were not signed with, which provokes signature failures. The nested
 * HttpsServer answers loopback requests from a path-to-bytes table and changes the process-wide
 * certificate validation callback until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TaltaTra.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Names the file with UpdateCore.InstallerName for the version, the same name later looked
        /// up as the entry inside an offline package.
        /// </summary>
        private static string Installer(TempFolder folder, string version, string text)
        {
            string path = folder.File(UpdateCore.InstallerName(version));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A null URL turns on OfflineOnly, and RequiredMajor is the first part of the parsed
        /// version, e.g. 1 for "1.2.0".
        /// </summary>
        private static UpdateManifestOptions Options(string version, string url)
        {
            return new UpdateManifestOptions
            {
                Version = version, DownloadUrl = url, OfflineOnly = url == null, RequiredMajor = LicenseCore.ParseVersion(version)[0],
                ReleaseNotes = new Dictionary<string, string> { { "de", "Neu" }, { "en", "New" }, { "fr", "Nouveau" }, { "it", "Nuovo" } }
            };
        }

        [Fact]
        public void SignedManifestVerifiesOnlyWithItsOwnKeyAndUnchanged()
        {
            using (var folder = new TempFolder())
            {
                string installer = Installer(folder, "1.2.0", "setup 1.2.0");
                string json = UpdateCore.CreateManifest(TestKeys.Private, TestKeys.Public, installer, Options("1.2.0", "https://updates.example/TaltaTraStudio-Setup-1.2.0-x64.exe"));
                VerifiedUpdate update = UpdateCore.VerifyManifest(json, TestKeys.Public);
                Assert.Equal(new FileInfo(installer).Length, update.SizeBytes);
                Assert.True(update.IsNewerThan(Program.Version));
                Assert.False(update.IsOfflineOnly);
                // The manifest is signed with the test key, so checking it against the program's
                // embedded key must fail with the signature message.
                Assert.Equal("Die Signatur der Aktualisierung ist ungültig.", Assert.Throws<InvalidDataException>(() => UpdateCore.VerifyManifest(json, Program.PublicKey())).Message);
                string payload = (string)Json.ParseObject(json, UpdateCore.MaxManifestBytes)["payload"];
                // Decodes the base64 payload, changes the release note "Neu" to "Alt", encodes it
                // again and puts it back, leaving the signature untouched.
                string changed = json.Replace(payload, Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(payload)).Replace("\"Neu\"", "\"Alt\""))));
                // Makes sure the replacement really changed the JSON, so the refusal below comes
                // from the altered payload.
                Assert.NotEqual(json, changed);
                Assert.Throws<InvalidDataException>(() => UpdateCore.VerifyManifest(changed, TestKeys.Public));
                // Creating a manifest for version 1.3.0 over the 1.2.0 installer is refused, and
                // so is one whose download URL uses plain http.
                Assert.Throws<InvalidDataException>(() => UpdateCore.CreateManifest(TestKeys.Private, TestKeys.Public, installer, Options("1.3.0", null)));
                Assert.Throws<InvalidDataException>(() => UpdateCore.CreateManifest(TestKeys.Private, TestKeys.Public, installer, Options("1.2.0", "http://updates.example/setup.exe")));
            }
        }

        [Fact]
        public void OfflinePackageIsImportedAndRefusedWhenTamperedOrExtended()
        {
            using (var folder = new TempFolder())
            {
                string installer = Installer(folder, "1.2.0", "setup 1.2.0");
                string manifest = UpdateCore.CreateManifest(TestKeys.Private, TestKeys.Public, installer, Options("1.2.0", null));
                string package = folder.File("update.ttupdate");
                UpdateCore.CreateOfflinePackage(installer, manifest, TestKeys.Public, package);
                var service = new UpdateService(TestKeys.Public, folder.File("Staging"));
                // Importing yields staged copies of the installer and of the manifest text,
                // checked byte for byte below.
                PreparedUpdate prepared = service.ImportPackage(package);
                Assert.True(prepared.Update.IsOfflineOnly);
                Assert.Equal("setup 1.2.0", File.ReadAllText(prepared.InstallerPath));
                Assert.Equal(manifest, File.ReadAllText(prepared.ManifestPath));

                string tampered = folder.File("tampered.ttupdate"), extended = folder.File("extended.ttupdate");
                File.Copy(package, tampered);
                File.Copy(package, extended);
                // The tampered copy swaps the installer entry for one with different content under
                // the same name, while the extended copy keeps every entry and adds readme.txt.
                using (var zip = ZipFile.Open(tampered, ZipArchiveMode.Update))
                {
                    zip.GetEntry(UpdateCore.InstallerName("1.2.0")).Delete();
                    using (var writer = new StreamWriter(zip.CreateEntry(UpdateCore.InstallerName("1.2.0")).Open())) writer.Write("setup 6.6.6");
                }
                using (var zip = ZipFile.Open(extended, ZipArchiveMode.Update))
                    using (var writer = new StreamWriter(zip.CreateEntry("readme.txt").Open())) writer.Write("extra");
                Assert.Equal("Die Installationsdatei stimmt nicht mit der signierten Aktualisierung überein.", Assert.Throws<InvalidDataException>(() => service.ImportPackage(tampered)).Message);
                Assert.Throws<InvalidDataException>(() => service.ImportPackage(extended));
                // Extracting the good package with the program's key fails on the signature before
                // anything else.
                Assert.Equal("Die Signatur der Aktualisierung ist ungültig.", Assert.Throws<InvalidDataException>(() => UpdateCore.ExtractOfflinePackage(package, Program.PublicKey(), folder.File("Other"))).Message);
                // Three imports ran and two of them failed, yet only one staging folder is left.
                Assert.Single(Directory.GetDirectories(folder.File("Staging")));
            }
        }

        [Fact]
        public async Task UpdateServiceChecksAndDownloadsOverHttps()
        {
            using (var folder = new TempFolder())
            using (var server = new HttpsServer(folder))
            {
                string installer = Installer(folder, "1.2.0", "setup 1.2.0");
                string manifest = UpdateCore.CreateManifest(TestKeys.Private, TestKeys.Public, installer, Options("1.2.0", server.Url + "/setup.exe"));
                server.Files["/manifest.json"] = Encoding.UTF8.GetBytes(manifest);
                server.Files["/setup.exe"] = File.ReadAllBytes(installer);
                // A null body makes the server answer with a redirect to /manifest.json, so the
                // check below has to follow it.
                server.Files["/old.json"] = null;
                var service = new UpdateService(TestKeys.Public, folder.File("Staging"));

                VerifiedUpdate update = await service.CheckAsync(server.Url + "/old.json", CancellationToken.None);
                Assert.Equal("1.2.0", update.Version);
                int progress = 0;
                PreparedUpdate prepared = await service.DownloadAsync(update, CancellationToken.None, new Progress<int>(p => progress = p));
                // The downloaded file's hash equals the local installer's hash, so the bytes
                // arrived whole from the manifest's DownloadUrl.
                Assert.Equal(UpdateCore.HashFile(installer), UpdateCore.HashFile(prepared.InstallerPath));

                // The same verified update now points at different bytes, and downloading them
                // must fail the check against the signed installer.
                server.Files["/setup.exe"] = Encoding.UTF8.GetBytes("setup 6.6.6");
                await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(update, CancellationToken.None));
                // A 404 comes back as IOException, but a plain http URL is refused as
                // InvalidDataException.
                await Assert.ThrowsAsync<IOException>(() => service.CheckAsync(server.Url + "/missing.json", CancellationToken.None));
                await Assert.ThrowsAsync<InvalidDataException>(() => service.CheckAsync(server.Url.Replace("https:", "http:") + "/manifest.json", CancellationToken.None));
                // Only the first successful download remains in staging after the failed download.
                Assert.Single(Directory.GetDirectories(folder.File("Staging")));
            }
        }

        [Fact]
        public void UpdaterRefusesAPlanThatDoesNotVerify()
        {
            using (var folder = new TempFolder())
            {
                // The updater is expected to write its status under XDG_DATA_HOME, set below, in
                // DaldaVik/TaltaTraStudio.
                string root = Path.Combine(folder.Path, "share", "DaldaVik", "TaltaTraStudio");
                string plan = Path.Combine(root, "Updates", "Runner", "test", "plan.json");
                string installer = Installer(folder, "1.2.0", "setup 1.2.0");
                Directory.CreateDirectory(Path.GetDirectoryName(plan));
                // The manifest is signed with the test key, and the updater is given no key, so
                // the test expects it to reject the signature.
                File.WriteAllText(plan, Json.Stringify(new Dictionary<string, object> { { "schema", 1 }, { "language", "de" }, { "sourceVersion", "1.1.17" }, { "automatic", false },
                    { "manifest", UpdateCore.CreateManifest(TestKeys.Private, TestKeys.Public, installer, Options("1.2.0", null)) } }));
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaltaTraUpdater.exe") + "\" \"" + plan + "\"") { UseShellExecute = false };
                start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(folder.Path, "share");
                string status = Path.Combine(root, "Updates", "update-status.json");
                using (Process updater = Process.Start(start))
                {
                    // Polls up to 600 times at 100 ms, about 60 seconds, until the status file
                    // appears or the process ends.
                    for (int i = 0; i < 600 && !File.Exists(status) && !updater.HasExited; i++) Thread.Sleep(100);
                    // The extra half second gives the updater time to finish writing the status
                    // before any kill.
                    Thread.Sleep(500);
                    if (!updater.HasExited) updater.Kill();
                }
                Dictionary<string, object> result = Json.ParseObject(File.ReadAllText(status), 4096);
                Assert.Equal("failed", result["status"]);
                Assert.Equal("Die Signatur der Aktualisierung ist ungültig.", result["error"]);
            }
        }

        // HTTPS on loopback with a certificate made for this test; only this test's callback trusts it.
        private sealed class HttpsServer : IDisposable
        {
            /// <summary>
            /// Maps request paths to bodies: a key with a null value answers with a 302 to
            /// /manifest.json, and a missing key answers with a 404.
            /// </summary>
            internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            internal readonly string Url;
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly X509Certificate2 certificate;
            private readonly string trusted;
            /// <summary>
            /// Saved at construction so Dispose can put back whatever callback was in place before.
            /// </summary>
            private readonly RemoteCertificateValidationCallback previous = ServicePointManager.ServerCertificateValidationCallback;

            internal HttpsServer(TempFolder folder)
            {
                Openssl("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -keyout " + folder.File("key.pem") + " -out " + folder.File("cert.pem"));
                // Packs key and certificate into a PKCS#12 file with password "test", using SHA1
                // and 3DES, the file loaded on the next line.
                Openssl("pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:test -inkey " + folder.File("key.pem") + " -in " + folder.File("cert.pem") + " -out " + folder.File("cert.pfx"));
                certificate = new X509Certificate2(folder.File("cert.pfx"), "test");
                string thumbprint = certificate.Thumbprint;
                // Only a certificate with exactly this thumbprint passes, whatever chain errors
                // are reported.
                ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert != null && new X509Certificate2(cert).Thumbprint == thumbprint;
                // Mono's HttpClient (BTLS) checks against the user's trust folder: the fresh certificate is trusted during this test only.
                string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
                Directory.CreateDirectory(trust);
                // The trust file name is the OpenSSL subject hash plus ".0", the naming of a
                // hashed certificate folder.
                trusted = Path.Combine(trust, Openssl("x509 -subject_hash -noout -in " + folder.File("cert.pem")).Trim() + ".0");
                File.Copy(folder.File("cert.pem"), trusted, true);
                listener.Start();
                // Port 0 on start lets the system pick a free port, which is read back from the
                // bound endpoint.
                Url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                Task.Run(Serve);
            }

            /// <summary>
            /// Reads both stdout and stderr before waiting, so a full pipe cannot stall openssl,
            /// and fails the test on any nonzero exit code.
            /// </summary>
            private static string Openssl(string arguments)
            {
                using (Process p = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    Assert.Equal(0, p.ExitCode);
                    return output;
                }
            }

            /// <summary>
            /// Serves one request per connection and returns once the listener is stopped and
            /// accepting throws.
            /// </summary>
            private async Task Serve()
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); } catch (ObjectDisposedException) { return; } catch (SocketException) { return; }
                    using (client)
                    using (var tls = new SslStream(client.GetStream()))
                    {
                        try
                        {
                            // Only TLS 1.2 is offered, and no client certificate is asked for.
                            tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                            var request = new StringBuilder();
                            var buffer = new byte[1];
                            while (!request.ToString().EndsWith("\r\n\r\n") && tls.Read(buffer, 0, 1) == 1) request.Append((char)buffer[0]);
                            // The path is the second token of the request line, e.g. "/setup.exe"
                            // from "GET /setup.exe HTTP/1.1".
                            string path = request.ToString().Split(' ')[1];
                            byte[] body;
                            string head;
                            // TryGetValue also leaves body null for a missing key, so this branch
                            // needs the key to be present, and the next one catches missing keys.
                            if (Files.TryGetValue(path, out body) && body == null) { head = "HTTP/1.1 302 Found\r\nLocation: /manifest.json\r\nContent-Length: 0\r\n"; body = new byte[0]; }
                            else if (body == null) { head = "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n"; body = new byte[0]; }
                            else head = "HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n";
                            // Every response closes the connection, which matches the single
                            // request handled per client.
                            byte[] bytes = Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n");
                            tls.Write(bytes, 0, bytes.Length);
                            tls.Write(body, 0, body.Length);
                            tls.Flush();
                        }
                        catch (IOException) { }
                        catch (AuthenticationException) { }
                    }
                }
            }

            public void Dispose()
            {
                // Stopping the listener makes the pending accept throw, which ends Serve. The
                // trust file and the callback are then undone.
                listener.Stop();
                File.Delete(trusted);
                ServicePointManager.ServerCertificateValidationCallback = previous;
            }
        }
    }
}
