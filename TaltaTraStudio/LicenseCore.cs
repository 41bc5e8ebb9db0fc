/*
 * Creates and checks signed, device-bound licenses for this product. Device codes come from a GUID
 * hash in a fixed TT- format. CreateLicenseInternal builds a JSON payload, signs the domain prefix
 * plus payload with RSA-SHA256, and wraps both in Base64. It then runs VerifyLicense on its own
 * output before returning. VerifyInternal reverses these steps: it checks signature size and
 * validity before decoding the payload, then checks the exact key set and each field. Json.Reader
 * is a strict parser that returns numbers as double, and the field checks depend on that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TaltaTra
{
    /// <summary>
    /// Holds a license's fields after VerifyInternal has checked them. IssuedAt keeps the signed
    /// round-trip text rather than a parsed date.
    /// </summary>
    public sealed class LicenseInfo
    {
        public string Customer { get; set; }
        public string CustomerEmail { get; set; }
        public string DeviceCode { get; set; }
        public string LicenseId { get; set; }
        public string IssuedAt { get; set; }
        public int MaxMajor { get; set; }
        public LicenseInfo()
        {
            // This default matches schema 1 licenses, which carry no maxMajor and therefore allow
            // only major version 1.
            MaxMajor = 1;
        }
        public bool CanUseVersion(string version)
        {
            return LicenseCore.CanUseVersion(this, version);
        }
    }

    public static class LicenseCore
    {
        /// <summary>
        /// Written into every payload and compared exactly during verification. VerifiedUpdate also
        /// reports it as its Product.
        /// </summary>
        public const string ProductId = "taltatra-studio-desktop";
        /// <summary>
        /// SignedBytes puts this before the payload bytes for both signing and verifying, so a
        /// signature over the bare payload does not verify here.
        /// </summary>
        private const string Domain = "TaltaTraStudio-License-v1\n";

        public static string NormalizeDeviceCode(string code)
        {
            // Null is treated as empty, and an empty value then fails the pattern. Surrounding
            // whitespace and lowercase hex are accepted and returned uppercase and trimmed.
            string c = (code ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(c, "^TT-(?:[0-9A-F]{4}-){7}[0-9A-F]{4}$"))
                throw new InvalidDataException("Die Gerätekennung ist ungültig.");
            return c;
        }

        public static string DeviceCodeFromIdentity(string identity)
        {
            Guid g;
            // Der Identifier muss zwingend ein RFC-4122-Guid sein; es gibt keinen Fallback.
            if (!Guid.TryParse(identity, out g) || g == Guid.Empty)
                throw new InvalidDataException("Die Windows-Gerätekennung ist nicht verfügbar.");

            byte[] raw;
            // The GUID is hashed in its lowercase hyphenated "D" form, so the same GUID written
            // with braces or in uppercase gives the same code.
            using (SHA256 sha = SHA256.Create()) raw = sha.ComputeHash(Encoding.UTF8.GetBytes("TaltaTraStudio/device/machineguid-v1\0" + g.ToString("D")));
            // Only the first 16 of the 32 hash bytes are kept. BitConverter emits uppercase hex,
            // so the 32 characters already match NormalizeDeviceCode.
            string hex = BitConverter.ToString(raw, 0, 16).Replace("-", "");
            List<string> groups = new List<string>();
            // Eight groups of four hex digits give "TT-" plus 32 digits and 7 hyphens, which is 42
            // characters and within the 50 allowed for the device field during verification.
            for (int i = 0; i < 32; i += 4) groups.Add(hex.Substring(i, 4));
            return "TT-" + string.Join("-", groups);
        }

        public static RSACryptoServiceProvider NewRsa(int bits)
        {
            // CreateEphemeralKey stops the provider from persisting a key container. Every caller
            // here replaces the generated key right away through FromXmlString.
            return new RSACryptoServiceProvider(bits, new CspParameters { Flags = CspProviderFlags.CreateEphemeralKey });
        }

        /// <summary>
        /// Signing and verification both hash this concatenation, so the prefix and its byte order
        /// must stay identical on both sides.
        /// </summary>
        private static byte[] SignedBytes(byte[] payload)
        {
            byte[] domain = Encoding.UTF8.GetBytes(Domain);
            byte[] output = new byte[domain.Length + payload.Length];
            Buffer.BlockCopy(domain, 0, output, 0, domain.Length);
            Buffer.BlockCopy(payload, 0, output, domain.Length, payload.Length);
            return output;
        }

        /// <summary>
        /// Reads a string field strictly. The same error, naming the key, is thrown if the field is
        /// missing, is not a string (numbers arrive as double), is longer than max, contains NUL,
        /// CR or LF, or is blank when required. A non-required field may be empty but must still be
        /// present.
        /// </summary>
        private static string Text(Dictionary<string, object> obj, string key, int max, bool required)
        {
            object value;
            string s;
            if (!obj.TryGetValue(key, out value) || !(value is string) || (s = (string)value).Length > max ||
                s.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0 || (required && string.IsNullOrWhiteSpace(s)))
                throw new InvalidDataException("Ungültiges Lizenzfeld: " + key);
            return s;
        }

        public static string CreateLicense(string privateKeyXml, string customer, string customerEmail, string deviceCode, string licenseId)
        {
            // Produces a schema 1 license. CreateLicenseInternal ignores the maxMajor argument
            // when extended is false.
            return CreateLicenseInternal(privateKeyXml, customer, customerEmail, deviceCode, licenseId, 1, false);
        }

        public static string CreateLicense(string privateKeyXml, string customer, string customerEmail, string deviceCode, string licenseId, int maxMajor)
        {
            // This range matches the check in VerifyInternal, so a bad value fails here with a
            // clear message instead of in the self-check.
            if (maxMajor < 1 || maxMajor > 9999) throw new InvalidDataException("Die freigegebene Hauptversion muss zwischen 1 und 9999 liegen.");
            return CreateLicenseInternal(privateKeyXml, customer, customerEmail, deviceCode, licenseId, maxMajor, true);
        }

        public static int[] ParseVersion(string version)
        {
            // Accepts exactly three parts: major from 1 to 9999, minor and patch from 0 to 9999,
            // none with leading zeros. The \z anchor also rejects a trailing newline. For example,
            // "1.10.0" yields {1, 10, 0}, while "01.0.0" and "1.0" throw.
            if (version == null || !Regex.IsMatch(version, @"^[1-9][0-9]{0,3}\.(?:0|[1-9][0-9]{0,3})\.(?:0|[1-9][0-9]{0,3})\z"))
                throw new InvalidDataException("Ungültige Programmversion. Erwartet wird zum Beispiel 1.1.0.");
            string[] p = version.Split('.');
            return new int[] { int.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1], CultureInfo.InvariantCulture), int.Parse(p[2], CultureInfo.InvariantCulture) };
        }

        public static bool CanUseVersion(LicenseInfo license, string version)
        {
            int[] v = ParseVersion(version);
            // ParseVersion runs first, so a malformed version throws even when the license is
            // null. Only the major part counts: with MaxMajor 2, "2.9.0" is allowed and "3.0.0" is
            // not.
            return license != null && license.MaxMajor >= v[0] && license.MaxMajor <= 9999;
        }

        private static string CreateLicenseInternal(
            string privateKeyXml, string customer, string customerEmail, string deviceCode, string licenseId, int maxMajor, bool extended)
        {
            // Schema 1 has nine keys, and VerifyInternal checks that count exactly, so adding a
            // key here means changing that count too. The device code is normalised before
            // signing, so the stored value is canonical.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "schema", 1 },
                { "product", ProductId },
                { "grant", "perpetual" },
                { "deviceScheme", "machineguid-v1" },
                { "customer", (customer ?? "").Trim() },
                { "email", (customerEmail ?? "").Trim() },
                { "device", NormalizeDeviceCode(deviceCode) },
                { "licenseId", licenseId },
                { "issuedUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
            };
            if (extended)
            {
                // Schema 2 differs only by the added maxMajor key, which makes ten keys.
                payload["schema"] = 2;
                payload.Add("maxMajor", maxMajor);
            }
            // JavaScriptSerializer writes schema and maxMajor as JSON numbers, which Reader later
            // returns as double for NumberEquals and the maxMajor check.
            byte[] payloadBytes = Encoding.UTF8.GetBytes(Json.Stringify(payload));
            using (RSACryptoServiceProvider rsa = NewRsa(3072))
            {
                // This replaces the ephemeral key. The check rejects public-only keys and keys
                // under 3072 bits, the same minimum the verifier enforces.
                rsa.FromXmlString(privateKeyXml);
                if (rsa.PublicOnly || rsa.KeySize < 3072) throw new InvalidDataException("Ein privater RSA-Schlüssel mit mindestens 3072 Bit wird benötigt.");
                byte[] signature = rsa.SignData(SignedBytes(payloadBytes), CryptoConfig.MapNameToOID("SHA256"));
                string output = Json.Stringify(new Dictionary<string, object>
                {
                    { "format", 1 },
                    { "payload", Convert.ToBase64String(payloadBytes) },
                    { "signature", Convert.ToBase64String(signature) }
                });
                // The finished file is verified with the public half and the caller's device code.
                // Any field the verifier would refuse then throws here instead of yielding a
                // license that never loads: a blank customer, a licenseId that is not a non-empty
                // GUID, or an oversized field or payload.
                VerifyLicense(output, rsa.ToXmlString(false), deviceCode);
                return output;
            }
        }

        public static LicenseInfo VerifyLicense(string json, string publicKeyXml, string expectedDevice)
        {
            // The expected device is normalised first, so a malformed expected code throws before
            // the license text is read.
            return VerifyInternal(json, publicKeyXml, NormalizeDeviceCode(expectedDevice));
        }

        public static LicenseInfo VerifyIssuedLicense(string json, string publicKeyXml)
        {
            // Null skips only the device comparison. Every other check still applies.
            return VerifyInternal(json, publicKeyXml, null);
        }

        private static LicenseInfo VerifyInternal(string json, string publicKeyXml, string expectedDevice)
        {
            Dictionary<string, object> root = Json.ParseObject(json, 16384);
            // The outer text may have at most 16384 characters. Together with the two required
            // Text reads, the count of 3 allows exactly the keys format, payload and signature.
            if (root.Count != 3 || !Json.NumberEquals(root, "format", 1))
                throw new InvalidDataException("Unbekanntes Lizenzformat.");

            string payloadB64 = Text(root, "payload", 11000, true);
            string signatureB64 = Text(root, "signature", 1000, true);
            byte[] payload;
            byte[] signature;
            try
            {
                payload = Convert.FromBase64String(payloadB64);
                signature = Convert.FromBase64String(signatureB64);
            }
            catch (FormatException) { throw new InvalidDataException("Die Lizenzdatei ist beschädigt."); }
            // Re-encoding must reproduce the input exactly, so only canonical Base64 passes. The 8
            // KiB byte cap keeps the decoded text within the 8192-character limit used when the
            // payload is parsed.
            if (payload.Length > 8 * 1024 || Convert.ToBase64String(payload) != payloadB64 || Convert.ToBase64String(signature) != signatureB64)
                throw new InvalidDataException("Die Lizenzdatei ist ungültig.");
            using (RSACryptoServiceProvider rsa = NewRsa(3072))
            {
                rsa.FromXmlString(publicKeyXml);
                // The signature must be exactly one key length, for example 384 bytes for a
                // 3072-bit key. It is checked before the payload is decoded or parsed.
                if (rsa.KeySize < 3072 || signature.Length != rsa.KeySize / 8 ||
                    !rsa.VerifyData(SignedBytes(payload), CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Die Signatur der Lizenz ist ungültig.");
            }

            string payloadJson;
            // throwOnInvalidBytes makes malformed UTF-8 fail instead of decoding to replacement
            // characters.
            try { payloadJson = new UTF8Encoding(false, true).GetString(payload); }
            catch (DecoderFallbackException) { throw new InvalidDataException("Die Lizenzdatei enthält ungültigen Text."); }

            Dictionary<string, object> data = Json.ParseObject(payloadJson, 8192);
            bool schema1 = Json.NumberEquals(data, "schema", 1);
            bool schema2 = Json.NumberEquals(data, "schema", 2);
            // An exact key count plus the field reads below means no unchecked field can ride
            // along: nine keys for schema 1, ten for schema 2.
            if ((!schema1 && !schema2) || data.Count != (schema1 ? 9 : 10) ||
                Text(data, "product", 100, true) != ProductId ||
                Text(data, "grant", 30, true) != "perpetual" ||
                Text(data, "deviceScheme", 40, true) != "machineguid-v1")
                throw new InvalidDataException("Diese Lizenz gilt nicht für TaltaTra Studio.");
            int maxMajor = 1;
            if (schema2)
            {
                object majorValue;
                // The value must be a whole number from 1 to 9999. For example, 2.5 and 0 are
                // rejected, while 3.0 gives MaxMajor 3.
                if (!data.TryGetValue("maxMajor", out majorValue) || !(majorValue is double) || (double)majorValue < 1 || (double)majorValue > 9999 || (double)majorValue != Math.Floor((double)majorValue))
                    throw new InvalidDataException("Ungültige freigegebene Hauptversion.");
                maxMajor = (int)(double)majorValue;
            }
            // The signed code is normalised again, so it compares correctly with the
            // already-normalised expected code.
            string device = NormalizeDeviceCode(Text(data, "device", 50, true));
            if (expectedDevice != null && device != expectedDevice) throw new InvalidDataException("Diese Lizenz gehört zu einem anderen Gerät.");
            string licenseId = Text(data, "licenseId", 100, true);
            string issued = Text(data, "issuedUtc", 60, true);
            Guid id;
            DateTime issuedAt;
            // issuedUtc must parse in round-trip format with UTC kind, which means it ends in Z as
            // DateTime.UtcNow.ToString("o") produces.
            if (!Guid.TryParse(licenseId, out id) || id == Guid.Empty || !DateTime.TryParseExact(issued, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out issuedAt) || issuedAt.Kind != DateTimeKind.Utc)
                throw new InvalidDataException("Ungültige Lizenznummer oder Ausstellungsdatum.");

            // Customer must be non-blank. Email may be empty but must be present.
            return new LicenseInfo { Customer = Text(data, "customer", 200, true),
                CustomerEmail = Text(data, "email", 254, false), DeviceCode = device, LicenseId = licenseId, IssuedAt = issued, MaxMajor = maxMajor };
        }
    }

    /// <summary>
    /// Parsing goes through the strict Reader below. Serialising goes through JavaScriptSerializer.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Returns the top-level value as a Dictionary, List&lt;object&gt;, string, bool, double or
        /// null.
        /// </summary>
        public static object ParseValue(string text, int max) { return new Reader(text, max).Read(); }
        public static string Stringify(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = 16000000, RecursionLimit = 40 }.Serialize(value);
        }

        public static bool NumberEquals(Dictionary<string, object> obj, string key, int expected)
        {
            // Only a double can match, because Reader returns every number as double. A string "1"
            // or a bool never counts.
            object value; return obj.TryGetValue(key, out value) && value is double && (double)value == expected;
        }

        public static Dictionary<string, object> ParseObject(string text, int max)
        {
            // Any top-level value that is not an object, including null, becomes null through the
            // as cast and is rejected.
            Dictionary<string, object> result = new Reader(text, max).Read() as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException("JSON-Objekt erwartet.");
            return result;
        }

        /// <summary>
        /// A single-pass recursive-descent parser. Every helper advances the shared cursor p
        /// through s, and one instance parses one text.
        /// </summary>
        private sealed class Reader
        {
            private readonly string s;
            private int p;
            /// <summary>
            /// max is measured in characters and checked before any parsing. A null text is
            /// rejected with the same error.
            /// </summary>
            internal Reader(string text, int max) { if (text == null || text.Length > max) throw new InvalidDataException("Die Datei ist zu gross."); s = text; }
            private void White() { while (p < s.Length && (s[p] == ' ' || s[p] == '\r' || s[p] == '\n' || s[p] == '\t')) p++; }
            private void Need(char c) { White(); if (p >= s.Length || s[p++] != c) throw new InvalidDataException("Ungültiges JSON-Format."); }
            /// <summary>
            /// After the value only whitespace may remain, so trailing data throws.
            /// </summary>
            internal object Read() { object value = Value(0); White(); if (p != s.Length) throw new InvalidDataException("Zusätzliche Daten nach JSON."); return value; }
            private object Value(int depth)
            {
                // Depth starts at 0 for the top-level value, so up to 33 nested levels are
                // accepted.
                if (depth > 32) throw new InvalidDataException("JSON ist zu stark verschachtelt.");
                White(); if (p >= s.Length) throw new InvalidDataException("Unvollständiges JSON.");
                char ch = s[p];
                if (ch == '{')
                {
                    p++; Dictionary<string, object> obj = new Dictionary<string, object>(StringComparer.Ordinal); White();
                    if (p < s.Length && s[p] == '}') { p++; return obj; }
                    for (;;)
                    {
                        // Keys compare ordinally and duplicates are rejected, so a repeated field
                        // in a signed payload cannot replace an earlier one.
                        string key = String(); if (obj.ContainsKey(key)) throw new InvalidDataException("Doppeltes JSON-Feld: " + key);
                        Need(':'); obj.Add(key, Value(depth + 1)); White();
                        if (p < s.Length && s[p] == '}') { p++; return obj; } Need(',');
                    }
                }
                if (ch == '[')
                {
                    p++; List<object> list = new List<object>(); White(); if (p < s.Length && s[p] == ']') { p++; return list; }
                    for (;;) { list.Add(Value(depth + 1)); White(); if (p < s.Length && s[p] == ']') { p++; return list; } Need(','); }
                }
                if (ch == '"') return String();
                // The literals match as plain prefixes, so "trueX" gets past here and then fails
                // at the next structural check.
                string[] tokens = { "true", "false", "null" }; foreach (string token in tokens) if (s.Length - p >= token.Length && s.Substring(p, token.Length) == token) { p += token.Length; return token == "null" ? null : (object)(token == "true"); }
                // The pattern follows JSON number grammar, so leading zeros, a "+" sign and a bare
                // ".5" are refused. An overflowing value such as 1e400 is rejected whether
                // TryParse fails or yields infinity.
                Match match = Regex.Match(s.Substring(p), @"^-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?"); double number;
                if (!match.Success || !double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsInfinity(number) || double.IsNaN(number)) throw new InvalidDataException("Ungültiger JSON-Wert.");
                p += match.Length; return number;
            }
            private string String()
            {
                // Scans to the unescaped closing quote and refuses raw control characters on the
                // way. It then hands the quoted slice, quotes included, to JavaScriptSerializer to
                // decode escapes, and any decoding error becomes InvalidDataException.
                White(); int start = p; Need('"'); bool escape = false; while (p < s.Length) { char ch = s[p++]; if (ch < ' ') throw new InvalidDataException("Ungültiger Text."); if (escape) escape = false; else if (ch == '\\') escape = true; else if (ch == '"') { try { return new JavaScriptSerializer().Deserialize<string>(s.Substring(start, p - start)); } catch { throw new InvalidDataException("Ungültiger JSON-Text."); } } }
                throw new InvalidDataException("Unvollständiger JSON-Text.");
            }
        }
    }
}
