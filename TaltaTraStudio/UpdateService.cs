/*
 * Downloads and checks application updates over HTTPS. A signed manifest is fetched into memory
 * with a size cap and strict UTF-8 decoding, then handed to UpdateCore.VerifyManifest. The
 * resulting VerifiedUpdate drives the installer download. The installer is streamed to a partial
 * file in a fresh preparation directory, size-checked, verified, renamed and stored beside a copy
 * of the manifest. Every request goes through one redirect loop that passes each hop through
 * UpdateCore.RequireHttps. The instance wrapper binds one verification key and cache directory to
 * the static methods.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TaltaTra
{
    /// <summary>
    /// Holds the key and cache directory so callers cannot mix keys or directories between the
    /// check, download and import steps.
    /// </summary>
    public sealed class UpdateService
    {
        private readonly string publicKeyXml;
        private readonly string cacheDirectory;

        /// <summary>
        /// An empty or whitespace key is rejected at once. The cache directory is resolved to an
        /// absolute path, so later relative-path lookups do not depend on the working directory.
        /// </summary>
        public UpdateService(string publicKeyXml, string cacheDirectory)
        {
            if (string.IsNullOrWhiteSpace(publicKeyXml)) throw new ArgumentException("Ein öffentlicher Prüfschlüssel wird benötigt.");
            this.publicKeyXml = publicKeyXml;
            this.cacheDirectory = System.IO.Path.GetFullPath(cacheDirectory);
        }

        /// <summary>
        /// Manifests fetched here are always checked against the key given to the constructor.
        /// </summary>
        public Task<VerifiedUpdate> CheckAsync(string manifestUrl, CancellationToken cancellation)
        {
            return FetchManifestAsync(manifestUrl, publicKeyXml, cancellation);
        }

        public Task<PreparedUpdate> DownloadAsync(VerifiedUpdate update, CancellationToken cancellation, IProgress<int> progress = null)
        {
            return DownloadInstallerAsync(update, cacheDirectory, cancellation, progress);
        }

        /// <summary>
        /// Offline packages go straight to UpdateCore with the same key and cache directory,
        /// without any network access.
        /// </summary>
        public PreparedUpdate ImportPackage(string packagePath)
        {
            return UpdateCore.ExtractOfflinePackage(packagePath, publicKeyXml, cacheDirectory);
        }

        public static Task<VerifiedUpdate> FetchManifestAsync(string manifestUrl, string publicKeyXml)
        {
            return FetchManifestAsync(manifestUrl, publicKeyXml, CancellationToken.None);
        }

        /// <summary>
        /// Each call builds a fresh client whose handler is disposed with it (the `true` argument).
        /// Automatic redirects are off so GetAsync can check every hop itself. The client timeout
        /// is infinite because the callers enforce deadlines through linked cancellation tokens.
        /// </summary>
        private static HttpClient NewClient()
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };
            var c = new HttpClient(handler, true);
            c.Timeout = Timeout.InfiniteTimeSpan;
            c.DefaultRequestHeaders.UserAgent.ParseAdd("TaltaTraStudio/1.1.0");
            return c;
        }

        /// <summary>
        /// Follows at most five redirects, using six requests in all. When a redirect arrives with
        /// redirects already at 5, it throws instead of following. Relative Location values are
        /// resolved against the current address. Only a 200 response is returned, and the caller
        /// must dispose it.
        /// </summary>
        private static async Task<HttpResponseMessage> GetAsync(HttpClient client, Uri address, CancellationToken cancellation)
        {
            var current = address;
            for (int redirects = 0; redirects <= 5; redirects++)
            {
                UpdateCore.RequireHttps(current.AbsoluteUri);
                var response = await client.GetAsync(current, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                int code = (int)response.StatusCode;
                if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308)
                {
                    var location = response.Headers.Location;
                    // The redirect response is disposed before the next request, so its connection
                    // is not held open while following the chain.
                    response.Dispose();
                    if (location == null || redirects == 5) throw new System.IO.InvalidDataException("Die Aktualisierungsadresse leitet zu oft oder ohne Ziel weiter.");
                    current = location.IsAbsoluteUri ? location : new Uri(current, location);
                    UpdateCore.RequireHttps(current.AbsoluteUri);
                    continue;
                }
                if (code != 200)
                {
                    response.Dispose();
                    throw new System.IO.IOException("Der Aktualisierungsserver antwortet mit Status " + code + ".");
                }
                return response;
            }
            throw new System.IO.InvalidDataException("Die Aktualisierungsadresse ist ungültig.");
        }

        /// <summary>
        /// Uses a 45-second deadline linked to the caller's token. The declared Content-Length is
        /// checked first, rejecting 0 or anything above MaxManifestBytes. The body is then counted
        /// as it is read, because a missing or false header could understate its size.
        /// </summary>
        public static async Task<VerifiedUpdate> FetchManifestAsync(string manifestUrl, string publicKeyXml, CancellationToken cancellation)
        {
            var address = UpdateCore.RequireHttps(manifestUrl);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(45));
                using (var client = NewClient())
                using (var response = await GetAsync(client, address, timeout.Token).ConfigureAwait(false))
                {
                    long? declared = response.Content.Headers.ContentLength;
                    if (declared.HasValue && (declared.Value < 1 || declared.Value > UpdateCore.MaxManifestBytes))
                        throw new System.IO.InvalidDataException("Die Aktualisierungsbeschreibung ist leer oder zu gross.");
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new System.IO.MemoryStream())
                    {
                        var chunk = new byte[8192];
                        int count;
                        while ((count = await input.ReadAsync(chunk, 0, chunk.Length, timeout.Token).ConfigureAwait(false)) > 0)
                        {
                            // The limit is checked before writing, so the buffer never grows past
                            // MaxManifestBytes even by a single chunk.
                            if (output.Length + count > UpdateCore.MaxManifestBytes) throw new System.IO.InvalidDataException("Die Aktualisierungsbeschreibung ist zu gross.");
                            output.Write(chunk, 0, count);
                        }
                        string json;
                        // The decoder is created with throwOnInvalidBytes set, so malformed UTF-8
                        // raises an exception instead of being silently replaced with U+FFFD
                        // before signature verification.
                        try { json = new UTF8Encoding(false, true).GetString(output.ToArray()); }
                        catch (DecoderFallbackException) { throw new System.IO.InvalidDataException("Die Aktualisierungsbeschreibung enthält ungültigen Text."); }
                        // A deadline that expired after the last read still stops the call here,
                        // before any verification result is returned.
                        timeout.Token.ThrowIfCancellationRequested();
                        return UpdateCore.VerifyManifest(json, publicKeyXml);
                    }
                }
            }
        }

        public static Task<PreparedUpdate> DownloadInstallerAsync(VerifiedUpdate update, string destinationDirectory)
        {
            return DownloadInstallerAsync(update, destinationDirectory, CancellationToken.None, null);
        }

        public static Task<PreparedUpdate> DownloadInstallerAsync(VerifiedUpdate update, string destinationDirectory, CancellationToken cancellation)
        {
            return DownloadInstallerAsync(update, destinationDirectory, cancellation, null);
        }

        /// <summary>
        /// Refuses offline-only updates, then streams the installer under a 20-minute deadline. The
        /// declared length must equal the signed SizeBytes exactly. The preparation directory is
        /// created only after that header check passes.
        /// </summary>
        public static async Task<PreparedUpdate> DownloadInstallerAsync(VerifiedUpdate update, string destinationDirectory, CancellationToken cancellation, IProgress<int> progress)
        {
            if (update == null) throw new ArgumentNullException("update");
            if (update.IsOfflineOnly) throw new System.IO.InvalidDataException("Diese Aktualisierung ist nur als Offline-Paket verfügbar. Bitte die .ttupdate-Datei auswählen.");
            var address = UpdateCore.RequireHttps(update.DownloadUrl);
            string directory = null, partial = null, installerPath = null, manifestPath = null;
            bool completed = false;
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    timeout.CancelAfter(TimeSpan.FromMinutes(20));
                    using (var client = NewClient())
                    using (var response = await GetAsync(client, address, timeout.Token).ConfigureAwait(false))
                    {
                        long? declared = response.Content.Headers.ContentLength;
                        if (declared.HasValue && declared.Value != update.SizeBytes)
                            throw new System.IO.InvalidDataException("Die Downloadgrösse stimmt nicht mit der signierten Aktualisierung überein.");
                        directory = UpdateCore.NewPreparationDirectory(destinationDirectory);
                        partial = System.IO.Path.Combine(directory, "download.partial");
                        installerPath = System.IO.Path.Combine(directory, update.InstallerFile);
                        manifestPath = System.IO.Path.Combine(directory, "manifest.json");
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new System.IO.FileStream(partial, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 65536, true))
                        {
                            var chunk = new byte[65536];
                            long total = 0;
                            int count;
                            int reported = -1;
                            while ((count = await input.ReadAsync(chunk, 0, chunk.Length, timeout.Token).ConfigureAwait(false)) > 0)
                            {
                                total += count;
                                // Counting the actual bytes stops a body longer than the signed
                                // size even when no Content-Length was sent.
                                if (total > update.SizeBytes || total > UpdateCore.MaxInstallerBytes) throw new System.IO.InvalidDataException("Die heruntergeladene Installationsdatei ist zu gross.");
                                await output.WriteAsync(chunk, 0, count, timeout.Token).ConfigureAwait(false);
                                // For example, with SizeBytes 1,000,000 and 65,536 bytes read, the
                                // result is 6553600 / 1000000 = 6. Progress is reported only when
                                // this integer changes, so each percent value is sent at most
                                // once.
                                int percent = (int)((total * 100) / update.SizeBytes);
                                if (progress != null && percent != reported) { progress.Report(percent); reported = percent; }
                            }
                            // Catches a stream that ends early, which the per-chunk check cannot
                            // detect.
                            if (total != update.SizeBytes) throw new System.IO.InvalidDataException("Die Aktualisierung wurde nicht vollständig heruntergeladen.");
                        }
                        timeout.Token.ThrowIfCancellationRequested();
                        // The installer is verified while still under the partial name and is
                        // renamed only on success. This means the final installer name only ever
                        // appears after verification has passed.
                        UpdateCore.VerifyInstaller(update, partial);
                        System.IO.File.Move(partial, installerPath);
                        System.IO.File.WriteAllText(manifestPath, update.ManifestJson, new UTF8Encoding(false, true));
                        // This is set only after the move and the manifest write both succeed, so
                        // any exception up to this point triggers the cleanup below.
                        completed = true;
                        return new PreparedUpdate(update, installerPath, manifestPath);
                    }
                }
            }
            finally
            {
                if (!completed)
                {
                    // Each path is still null if the failure happened before it was assigned, such
                    // as when the size check fails before the directory exists.
                    UpdateCore.TryDeleteFile(partial);
                    UpdateCore.TryDeleteFile(installerPath);
                    UpdateCore.TryDeleteFile(manifestPath);
                    if (directory != null)
                    {
                        // The directory is deleted non-recursively, and IO or permission errors
                        // are ignored, so cleanup never replaces the original exception.
                        try { System.IO.Directory.Delete(directory, false); }
                        catch (System.IO.IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
        }
    }
}
