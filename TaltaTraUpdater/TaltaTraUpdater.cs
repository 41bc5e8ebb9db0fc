/*
 * Issues and checks RSA-signed, device-bound licenses for TaltaTra Studio, and defines the data
 * types that describe a verified update. Issuing collects the license fields, writes them as JSON
 * and signs a fixed domain prefix plus that payload with a private key of at least 3072 bits. It
 * then wraps payload and signature as Base64 in an outer JSON object and verifies the result once
 * before returning it. Verification runs the reverse path: the strict built-in JSON reader parses
 * the outer object, the Base64 must be canonical and the signature must check, and only then is
 * the inner payload parsed and checked field by field into a LicenseInfo. Version gating compares
 * only the major number of a three-part version with the license's MaxMajor, and VerifiedUpdate
 * reuses it together with its own RequiredMajor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Principal;

namespace TaltaTra {
    /// <summary>
    /// Holds the checked values of one license as VerifyInternal returns them; IssuedAt keeps the
    /// round-trip UTC text exactly as signed.
    /// </summary>
    public sealed class LicenseInfo {
        public string Customer { get; set; }
        public string CustomerEmail { get; set; }
        public string DeviceCode { get; set; }
        public string LicenseId { get; set; }
        public string IssuedAt { get; set; }
        // Lizenzen mit Schema 2 nennen die höchste freigegebene
        // Hauptversion. Ältere Schema-1-Lizenzen bleiben auf Hauptversion 1.
        public int MaxMajor { get; set; }
        /// <summary>
        /// Without an explicit value, an instance allows only major version 1, which matches what
        /// schema 1 licenses get during verification.
        /// </summary>
        public LicenseInfo() { MaxMajor = 1; }
        public bool CanUseVersion(string version) {
            return LicenseCore.CanUseVersion(this, version);
        }
    }

    public static class LicenseCore {
        public const string ProductId = "taltatra-studio-desktop";
        private const string Domain = "TaltaTraStudio-License-v1\n";
        public static string NormalizeDeviceCode(string code) {
            string c = (code ?? "").Trim().ToUpperInvariant();
            // Accepts "TT-" plus eight groups of four hex digits after trimming and uppercasing,
            // so lowercase input with surrounding spaces is still accepted.
            if (!Regex.IsMatch(c, "^TT-(?:[0-9A-F]{4}-){7}[0-9A-F]{4}$")) throw new InvalidDataException("Die Gerätekennung ist ungültig.");
            return c;
        }
        public static string DeviceCodeFromIdentity(string identity) {
            Guid g; if (!Guid.TryParse(identity, out g) || g == Guid.Empty) throw new InvalidDataException("Die Windows-Gerätekennung ist nicht verfügbar.");
            // Hashes a fixed prefix plus the GUID in "D" form, so differently cased or braced
            // spellings of the same GUID give the same code.
            byte[] h; using (SHA256 sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes("TaltaTraStudio/device/machineguid-v1\0" + g.ToString("D")));
            // Uses only the first 16 of the 32 hash bytes, which gives 32 uppercase hex digits;
            // slicing them in steps of four gives the eight groups that NormalizeDeviceCode
            // expects.
            string hex = BitConverter.ToString(h, 0, 16).Replace("-", "");
            var parts = new List<string>();
            for (int i = 0; i < 32; i += 4) parts.Add(hex.Substring(i, 4));
            string code = "TT-" + string.Join("-", parts);
            return code;
        }
        public static RSACryptoServiceProvider NewRsa(int bits) {
            int n = bits;
            CspParameters cp = new CspParameters();
            // An ephemeral key keeps the provider from creating or keeping a named key container;
            // the key it creates is replaced by FromXmlString in every caller shown here.
            cp.Flags = CspProviderFlags.CreateEphemeralKey;
            return new RSACryptoServiceProvider(n, cp);
        }
        private static byte[] SignedBytes(byte[] payload) {
            // Every signature covers the domain text followed by the payload, so a signature made
            // over the bare payload does not verify here.
            byte[] md = Encoding.UTF8.GetBytes(Domain);
            byte[] b = new byte[md.Length + payload.Length];
            Buffer.BlockCopy(md, 0, b, 0, md.Length); Buffer.BlockCopy(payload, 0, b, md.Length, payload.Length);
            return b;
        }
        private static string Text(Dictionary<string, object> obj, string key, int max, bool required) {
            object o; string s;
            // Rejects a missing key, a non-string value, text longer than max, NUL, CR or LF, and,
            // when required, blank text; an optional field must still be present as a string.
            if (!obj.TryGetValue(key, out o) || (s = o as string) == null || s.Length > max || s.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0 || (required && string.IsNullOrWhiteSpace(s))) throw new InvalidDataException("Ungültiges Lizenzfeld: " + key);
            return s;
        }
        public static string CreateLicense(string privateKeyXml, string customer, string customerEmail, string deviceCode, string licenseId) {
            // Bestehende Aufrufer behalten ihr Verhalten und
            // bleiben für sich bereits freigegebene Hauptversion 1.
            return CreateLicenseInternal(privateKeyXml, customer, customerEmail, deviceCode, licenseId, 1, false);
        }
        // Kommerzielle 2.0-Lizenzen speichern die freigegebene
        // Hauptversion in maxMajor und verwenden dafür schema 2.
        public static string CreateLicense(string privateKeyXml, string customer, string customerEmail, string deviceCode, string licenseId, int maxMajor) {
            // Caps maxMajor at 9999, the same range that verification later accepts.
            if (maxMajor < 1 || maxMajor > 9999) throw new InvalidDataException("Die freigegebene Hauptversion muss zwischen 1 und 9999 liegen.");
            return CreateLicenseInternal(privateKeyXml, customer, customerEmail, deviceCode, licenseId, maxMajor, true);
        }
        // Eine Versionsprüfung nutzt genau drei prüfbare Segmente; keine freien Textvergleiche.
        public static int[] ParseVersion(string version) {
            // Allows major 1 to 9999 and minor and patch 0 to 9999 without leading zeros; \z also
            // rejects a trailing newline, so "1.10.0" gives {1,10,0} while "01.1.0" and "1.1"
            // throw.
            if (version == null || !Regex.IsMatch(version, @"^[1-9][0-9]{0,3}\.(?:0|[1-9][0-9]{0,3})\.(?:0|[1-9][0-9]{0,3})\z")) throw new InvalidDataException("Ungültige Programmversion. Erwartet wird zum Beispiel 1.1.0.");
            string[] parts = version.Split('.');
            return new[] { int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture) };
        }
        // Minor und Patch sind frei, die Hauptversion nur bis MaxMajor.
        public static bool CanUseVersion(LicenseInfo license, string version) {
            // Parsing runs before the null check, so a malformed version throws even when no
            // license is given.
            int[] v = ParseVersion(version);
            // With MaxMajor 2, "2.7.3" returns true and "3.0.0" returns false; minor and patch are
            // never compared.
            return license != null && license.MaxMajor >= v[0] && license.MaxMajor <= 9999;
        }
        private static string CreateLicenseInternal(string privateKeyXml, string customer, string customerEmail, string deviceCode, string licenseId, int maxMajor, bool extended) {
            // Schema 1 has exactly these nine fields, and VerifyInternal checks that count;
            // licenseId is stored untrimmed and must be a non-empty GUID, or the verification
            // below throws.
            var fields = new Dictionary<string, object>(); fields.Add("schema", 1); fields.Add("product", ProductId); fields.Add("grant", "perpetual"); fields.Add("deviceScheme", "machineguid-v1"); fields.Add("customer", (customer ?? "").Trim()); fields.Add("email", (customerEmail ?? "").Trim()); fields.Add("device", NormalizeDeviceCode(deviceCode)); fields.Add("licenseId", licenseId); fields.Add("issuedUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            // Nur kommerziell ausgegebene Lizenzen nutzen schema 2 und müssen maxMajor enthalten.
            if (extended) { fields["schema"] = 2; fields.Add("maxMajor", maxMajor); }
            // Json.Stringify returns the text that is signed; it is never re-serialized, because
            // the verifier checks these exact bytes.
            byte[] payload = Encoding.UTF8.GetBytes(Json.Stringify(fields));
            using (RSACryptoServiceProvider rsa = NewRsa(3072)) {
                // The loaded key replaces the ephemeral one; a public-only key or one smaller than
                // 3072 bits cannot sign.
                rsa.FromXmlString(privateKeyXml); if (rsa.PublicOnly || rsa.KeySize < 3072) throw new InvalidDataException("Ein privater RSA-Schlüssel mit mindestens 3072 Bit wird benötigt.");
                byte[] sig = rsa.SignData(SignedBytes(payload), CryptoConfig.MapNameToOID("SHA256"));
                var outer = new Dictionary<string, object>(); outer.Add("format", 1); outer.Add("payload", Convert.ToBase64String(payload)); outer.Add("signature", Convert.ToBase64String(sig));
                string json = Json.Stringify(outer);
                // Checks the new license against the signing key's own public half and the
                // requested device, so bad field values throw here instead of producing a license
                // that cannot be loaded.
                VerifyLicense(json, rsa.ToXmlString(false), deviceCode);
                return json;
            }
        }
        /// <summary>
        /// The expected device is normalized first, so any spelling that NormalizeDeviceCode
        /// accepts can be matched.
        /// </summary>
        public static LicenseInfo VerifyLicense(string json, string publicKeyXml, string expectedDevice) { return VerifyInternal(json, publicKeyXml, NormalizeDeviceCode(expectedDevice)); }
        /// <summary>
        /// Passes no device, so the device field is checked for form but not matched; this suits
        /// checking licenses that have already been issued.
        /// </summary>
        public static LicenseInfo VerifyIssuedLicense(string json, string publicKeyXml) { return VerifyInternal(json, publicKeyXml, null); }
        private static LicenseInfo VerifyInternal(string json, string publicKeyXml, string expectedDevice) {
            // The outer object must have exactly three keys and a numeric format of 1; extra keys
            // are rejected, not ignored.
            var outer = Json.ParseObject(json, 16 * 1024); if (outer.Count != 3 || !Json.NumberEquals(outer, "format", 1)) throw new InvalidDataException("Unbekanntes Lizenzformat.");
            // Both values go through the length and line-break checks before decoding; a Base64
            // error becomes the same InvalidDataException type as every other failure here.
            string payload = Text(outer, "payload", 11000, true), sig = Text(outer, "signature", 1000, true); byte[] p, s; try { p = Convert.FromBase64String(payload); s = Convert.FromBase64String(sig); } catch (FormatException) { throw new InvalidDataException("Die Lizenzdatei ist beschädigt."); }
            // Re-encoding and comparing rejects non-canonical Base64 such as embedded whitespace,
            // so each signed payload has only one accepted text form.
            if (p.Length > 8192 || Convert.ToBase64String(p) != payload || Convert.ToBase64String(s) != sig) throw new InvalidDataException("Die Lizenzdatei ist ungültig.");
            // The signature must be exactly one key length long, for example 384 bytes for a
            // 3072-bit key, and it is checked before any part of the payload is decoded or parsed.
            using (RSACryptoServiceProvider rsa = NewRsa(3072)) { rsa.FromXmlString(publicKeyXml); if (rsa.KeySize < 3072 || s.Length != rsa.KeySize / 8 || !rsa.VerifyData(SignedBytes(p), CryptoConfig.MapNameToOID("SHA256"), s)) throw new InvalidDataException("Die Signatur der Lizenz ist ungültig."); }
            // The decoder is set to throw on invalid UTF-8 instead of substituting characters.
            string innerJson; try { innerJson = new UTF8Encoding(false, true).GetString(p); } catch (DecoderFallbackException) { throw new InvalidDataException("Die Lizenzdatei enthält ungültigen Text."); }
            // Schema 1 needs nine fields and schema 2 ten, the extra one being maxMajor; product,
            // grant and device scheme must match the fixed values written by
            // CreateLicenseInternal.
            var o = Json.ParseObject(innerJson, 8192); bool schema2 = Json.NumberEquals(o, "schema", 1); bool schema3 = Json.NumberEquals(o, "schema", 2); if ((!schema2 && !schema3) || o.Count != (schema2 ? 9 : 10) || Text(o, "product", 100, true) != ProductId || Text(o, "grant", 30, true) != "perpetual" || Text(o, "deviceScheme", 40, true) != "machineguid-v1") throw new InvalidDataException("Diese Lizenz gilt nicht für TaltaTra Studio.");
            // Schema 2 enthält maxMajor; Schema 1 bleibt Major 1.
            int maxMajor = 1; if (schema3) { object m; if (!o.TryGetValue("maxMajor", out m) || !(m is double) || (double)m < 1 || (double)m > 9999 || (double)m != Math.Floor((double)m)) throw new InvalidDataException("Ungültige freigegebene Hauptversion."); maxMajor = (int)(double)m; }
            // The stored device code must itself be valid, and the match runs only when a device
            // was expected.
            string dev = NormalizeDeviceCode(Text(o, "device", 50, true)); if (expectedDevice != null && dev != expectedDevice) throw new InvalidDataException("Diese Lizenz gehört zu einem anderen Gerät.");
            // issuedUtc must round-trip with the "o" format and keep UTC kind, which the "Z"
            // suffix written by DateTime.UtcNow gives; text with an offset or no zone is rejected.
            string id = Text(o, "licenseId", 100, true), issued = Text(o, "issuedUtc", 60, true); Guid g; DateTime t; if (!Guid.TryParse(id, out g) || g == Guid.Empty || !DateTime.TryParseExact(issued, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t) || t.Kind != DateTimeKind.Utc) throw new InvalidDataException("Ungültige Lizenznummer oder Ausstellungsdatum.");
            // Die freigegebene Hauptversion wird in die Lizenzinformation geladen und geprüft.
            return new LicenseInfo { Customer = Text(o, "customer", 200, true), CustomerEmail = Text(o, "email", 254, false), DeviceCode = dev, LicenseId = id, IssuedAt = issued, MaxMajor = maxMajor };
        }
    }

    /// <summary>
    /// Writing goes through JavaScriptSerializer, while reading uses the strict Reader below, which
    /// caps input length and nesting and rejects duplicate keys.
    /// </summary>
    public static class Json {
        public static object ParseValue(string text, int max) { return new Reader(text, max).Read(); }
        public static string Stringify(object value) { var ser = new JavaScriptSerializer(); ser.MaxJsonLength = 16 * 1000 * 1000; ser.RecursionLimit = 40; return ser.Serialize(value); }
        /// <summary>
        /// The reader stores every number as double, so this compares a double with the expected
        /// integer and fails for strings or a missing key.
        /// </summary>
        public static bool NumberEquals(Dictionary<string, object> obj, string key, int expected) { object o; return obj.TryGetValue(key, out o) && o is double && (double)o == expected; }
        public static Dictionary<string, object> ParseObject(string text, int max) { var r = new Reader(text, max).Read() as Dictionary<string, object>; if (r == null) throw new InvalidDataException("JSON-Objekt erwartet."); return r; }
        private sealed class Reader {
            private readonly string s; private int p;
            /// <summary>
            /// The size limit counts UTF-16 characters of the text, not bytes.
            /// </summary>
            internal Reader(string text, int max) { if (text == null || text.Length > max) throw new InvalidDataException("Die Datei ist zu gross."); s = text; }
            private void White() { while (p < s.Length && (s[p] == ' ' || s[p] == '\n' || s[p] == '\r' || s[p] == '\t')) p++; }
            private void Need(char c) { White(); if (p >= s.Length || s[p++] != c) throw new InvalidDataException("Ungültiges JSON-Format."); }
            /// <summary>
            /// After the value only whitespace may follow; anything else, such as a second object,
            /// throws.
            /// </summary>
            internal object Read() { object r = Value(0); White(); if (p != s.Length) throw new InvalidDataException("Zusätzliche Daten nach JSON."); return r; }
            /// <summary>
            /// A recursive-descent parser that accepts nesting depths 0 to 32 and only space, tab,
            /// CR and LF as whitespace. Keys use ordinal comparison, so "a" and "A" are distinct
            /// but a repeated key throws. A number must fit the JSON grammar and stay finite:
            /// "1e400" overflows to infinity and is rejected.
            /// </summary>
            private object Value(int depth) { if (depth > 32) throw new InvalidDataException("JSON ist zu stark verschachtelt."); White(); if (p >= s.Length) throw new InvalidDataException("Unvollständiges JSON."); char c = s[p]; if (c == '{') { p++; var o = new Dictionary<string, object>(StringComparer.Ordinal); White(); if (p < s.Length && s[p] == '}') { p++; return o; } while (true) { string k = String(); if (o.ContainsKey(k)) throw new InvalidDataException("Doppeltes JSON-Feld: " + k); Need(':'); o.Add(k, Value(depth + 1)); White(); if (p < s.Length && s[p] == '}') { p++; return o; } Need(','); } } if (c == '[') { p++; var a = new List<object>(); White(); if (p < s.Length && s[p] == ']') { p++; return a; } while (true) { a.Add(Value(depth + 1)); White(); if (p < s.Length && s[p] == ']') { p++; return a; } Need(','); } } if (c == '"') return String(); foreach (string kw in new[] { "true", "false", "null" }) if (s.Length - p >= kw.Length && s.Substring(p, kw.Length) == kw) { p += kw.Length; return kw == "null" ? null : (object)(kw == "true"); } var m = Regex.Match(s.Substring(p), @"^-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?"); double d; if (!m.Success || !double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || double.IsInfinity(d) || double.IsNaN(d)) throw new InvalidDataException("Ungültiger JSON-Wert."); p += m.Length; return d; }
            private string String() { White(); int start = p; Need('"'); bool esc = false; while (p < s.Length) { char c = s[p++]; if (c < 0x20) throw new InvalidDataException("Ungültiger Text."); if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') { string raw = s.Substring(start, p - start); try { return new JavaScriptSerializer().Deserialize<string>(raw); } catch { throw new InvalidDataException("Ungültiger JSON-Text."); } } } throw new InvalidDataException("Unvollständiger JSON-Text."); }
        }
    }
    /// <summary>
    /// An immutable description of one update; the constructor is internal, so only code in this
    /// assembly can create instances.
    /// </summary>
    public sealed class VerifiedUpdate {
        public string Version { get; private set; }
        public string Product { get { return LicenseCore.ProductId; } }
        public long SizeBytes { get; private set; }
        public string Sha256 { get; private set; }
        public string InstallerFile { get; private set; }
        public string DownloadUrl { get; private set; }
        /// <summary>
        /// An empty download URL marks an update that can only be installed from a local file.
        /// </summary>
        public bool IsOfflineOnly { get { return DownloadUrl.Length == 0; } }
        public IDictionary<string, string> ReleaseNotes { get; private set; }
        public bool Paid { get; private set; }
        public int RequiredMajor { get; private set; }
        public string PurchaseUrl { get; private set; }
        public DateTime PublishedUtc { get; private set; }
        public string ManifestJson { get; private set; }
        internal VerifiedUpdate(string version, long size, string hash, string file, string url, Dictionary<string, string> notes, bool paid, int major, string purchase, DateTime published, string json) {
            Version = version; SizeBytes = size; Sha256 = hash; InstallerFile = file; DownloadUrl = url;
            // The dictionary is wrapped as read-only, so callers cannot change the notes through
            // this property.
            ReleaseNotes = new ReadOnlyDictionary<string, string>(notes); Paid = paid; RequiredMajor = major;
            PurchaseUrl = purchase; PublishedUtc = published; ManifestJson = json;
        }
        /// <summary>
        /// Both conditions must hold: the license must allow the update's major version and also
        /// reach RequiredMajor; a null license returns false, while a malformed Version throws.
        /// </summary>
        public bool CanInstall(LicenseInfo license) { return LicenseCore.CanUseVersion(license, Version) && license.MaxMajor >= RequiredMajor; }
        /// <summary>
        /// True only when UpdateCore.CompareVersions returns a positive value for this version
        /// against the current one.
        /// </summary>
        public bool IsNewerThan(string currentVersion) { return UpdateCore.CompareVersions(Version, currentVersion) > 0; }
    }
    /// <summary>
    /// Pairs a verified update with the local installer and manifest paths; the manifest text is
    /// read from the update, so it cannot differ from it.
    /// </summary>
    public sealed class PreparedUpdate {
        public VerifiedUpdate Update { get; private set; }
        public string InstallerPath { get; private set; }
        public string ManifestJson { get { return Update.ManifestJson; } }
        public string ManifestPath { get; private set; }
        internal PreparedUpdate(VerifiedUpdate update, string installerPath, string manifestPath) {
            Update = update; InstallerPath = installerPath; ManifestPath = manifestPath;
        }
    }
    /// <summary>
    /// Input values for building an update manifest; no checks are done here.
    /// </summary>
    public sealed class UpdateManifestOptions {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public bool OfflineOnly { get; set; }
        public IDictionary<string, string> ReleaseNotes { get; set; }
        public bool Paid { get; set; }
        public int RequiredMajor { get; set; }
        public string PurchaseUrl { get; set; }
    }
}
