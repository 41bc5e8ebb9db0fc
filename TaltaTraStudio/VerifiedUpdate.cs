/*
 * Holds the inputs and results of software updates. VerifiedUpdate exposes manifest fields that
 * are set only through its internal constructor. PreparedUpdate pairs such an update with
 * installer and manifest paths, and UpdateManifestOptions is a mutable settings holder. License
 * checks reuse LicenseCore, and version ordering comes from UpdateCore.CompareVersions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Security.Cryptography;

namespace TaltaTra
{
    public sealed class VerifiedUpdate
    {
        public string Version { get; private set; }
        public string Product { get { return LicenseCore.ProductId; } }
        public long SizeBytes { get; private set; }
        public string Sha256 { get; private set; }
        public string InstallerFile { get; private set; }
        public string DownloadUrl { get; private set; }
        /// <summary>
        /// An empty download URL marks an update that can only be installed from local files.
        /// </summary>
        public bool IsOfflineOnly { get { return DownloadUrl.Length == 0; } }
        public IDictionary<string, string> ReleaseNotes { get; private set; }
        public bool Paid { get; private set; }
        public int RequiredMajor { get; private set; }
        public string PurchaseUrl { get; private set; }
        public DateTime PublishedUtc { get; private set; }
        public string ManifestJson { get; private set; }
        internal VerifiedUpdate(
            string version, long size, string hash, string file, string url, Dictionary<string, string> notes,
            bool paid, int major, string purchase, DateTime published, string json)
        {
            // ReleaseNotes wraps the given dictionary in a read-only view without copying it, so
            // later changes to that dictionary stay visible.
            Version = version; SizeBytes = size; Sha256 = hash; InstallerFile = file; DownloadUrl = url; ReleaseNotes = new ReadOnlyDictionary<string, string>(notes);
            Paid = paid; RequiredMajor = major; PurchaseUrl = purchase; PublishedUtc = published; ManifestJson = json;
        }
        public bool CanInstall(LicenseInfo license)
        {
            // Both the update's own major version and RequiredMajor must be within the license's
            // MaxMajor. A null license returns false before MaxMajor is read, and a malformed
            // Version throws from ParseVersion.
            return LicenseCore.CanUseVersion(license, Version) && license.MaxMajor >= RequiredMajor;
        }
        /// <summary>
        /// True only when Version orders strictly after currentVersion.
        /// </summary>
        public bool IsNewerThan(string currentVersion) { return UpdateCore.CompareVersions(Version, currentVersion) > 0; }
    }

    public sealed class PreparedUpdate
    {
        public VerifiedUpdate Update { get; private set; }
        public string InstallerPath { get; private set; }
        public string ManifestJson { get { return Update.ManifestJson; } }
        public string ManifestPath { get; private set; }
        internal PreparedUpdate(VerifiedUpdate update, string installerPath, string manifestPath)
        {
            Update = update; InstallerPath = installerPath; ManifestPath = manifestPath;
        }
    }

    public sealed class UpdateManifestOptions
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public bool OfflineOnly { get; set; }
        public IDictionary<string, string> ReleaseNotes { get; set; }
        public bool Paid { get; set; }
        public int RequiredMajor { get; set; }
        public string PurchaseUrl { get; set; }
        public UpdateManifestOptions() { }
    }
}
