/*
 * Tests that licences signed with the test key pair verify only on their own device and only for
 * the versions they cover, and that changing the signed payload breaks the signature. They also
 * check that the activation window refuses a licence signed with the test key, and that the order
 * and transfer mail bodies validate their device code and fields. One device code is derived from
 * a fixed identity and shared by all the tests.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace TaltaTra.Tests
{
    public class LicenseTests
    {
        private static readonly string Device = LicenseCore.DeviceCodeFromIdentity("2f1c7d8a-4e5b-4c3d-9a8b-1c2d3e4f5a6b");

        /// <summary>
        /// Each call signs a new licence with a fresh random licence id and no version argument.
        /// </summary>
        private static string Licence(string device) { return LicenseCore.CreateLicense(TestKeys.Private, "Anna Muster", "anna@example.org", device, Guid.NewGuid().ToString()); }

        [Fact]
        public void GoodLicenceOpensThisVersionOnThisDevice()
        {
            // Verification is given the lower-cased device code and still succeeds.
            // VerifyIssuedLicense, which takes no device, returns the device code exactly as it
            // was signed.
            LicenseInfo info = LicenseCore.VerifyLicense(Licence(Device), TestKeys.Public, Device.ToLowerInvariant());
            Assert.Equal("Anna Muster", info.Customer);
            Assert.True(LicenseCore.CanUseVersion(info, Program.Version));
            Assert.Equal(Device, LicenseCore.VerifyIssuedLicense(Licence(Device), TestKeys.Public).DeviceCode);
        }

        [Fact]
        public void VersionNotCoveredByTheLicenceIsRefused()
        {
            LicenseInfo first = LicenseCore.VerifyLicense(Licence(Device), TestKeys.Public, Device);
            // A licence created with 2 as its last argument passes 2.3.1 but not 3.0.0. The
            // default licence does not pass 2.0.0, and 0 is refused when the licence is created.
            LicenseInfo upgrade = LicenseCore.VerifyLicense(LicenseCore.CreateLicense(TestKeys.Private, "Anna", "", Device, Guid.NewGuid().ToString(), 2), TestKeys.Public, Device);
            Assert.False(LicenseCore.CanUseVersion(first, "2.0.0"));
            Assert.True(LicenseCore.CanUseVersion(upgrade, "2.3.1"));
            Assert.False(LicenseCore.CanUseVersion(upgrade, "3.0.0"));
            Assert.Throws<InvalidDataException>(() => LicenseCore.CreateLicense(TestKeys.Private, "Anna", "", Device, Guid.NewGuid().ToString(), 0));
        }

        [Fact]
        public void LicenceOfAnotherDeviceIsRefused()
        {
            // A device code from a random identity, so the licence belongs to a different device.
            string other = LicenseCore.DeviceCodeFromIdentity(Guid.NewGuid().ToString());
            var error = Assert.Throws<InvalidDataException>(() => LicenseCore.VerifyLicense(Licence(other), TestKeys.Public, Device));
            Assert.Equal("Diese Lizenz gehört zu einem anderen Gerät.", error.Message);
        }

        [Fact]
        public void TamperedPayloadIsRefused()
        {
            // The outer JSON holds the payload as Base64 UTF-8 text. The customer name is
            // rewritten and the payload re-encoded without signing it again, so verification must
            // fail on the signature.
            var outer = (System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Licence(Device));
            string payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)outer["payload"])).Replace("Anna Muster", "Eva Muster");
            outer["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
            var error = Assert.Throws<InvalidDataException>(() => LicenseCore.VerifyLicense(Json.Stringify(outer), TestKeys.Public, Device));
            Assert.Equal("Die Signatur der Lizenz ist ungültig.", error.Message);
        }

        [Fact]
        public void ActivationWindowRefusesALicenceNotSignedForThisProgram()
        {
            // The file holds a licence signed with the test key. The form refuses it with the
            // signature message, keeps no active licence and writes no licence file.
            using (var folder = new TempFolder())
            {
                var storage = new DesktopStorage(folder.Path);
                string file = folder.File("fremd.ttlicense");
                File.WriteAllText(file, Licence(Device));
                Ui.Run(() =>
                {
                    using (var form = new ActivationForm(storage, Device))
                    {
                        var error = Assert.Throws<InvalidDataException>(() => form.ImportFile(file));
                        Assert.Equal("Die Signatur der Lizenz ist ungültig.", error.Message);
                        Assert.Null(form.ActiveLicense);
                    }
                });
                Assert.False(File.Exists(storage.LicensePath));
            }
        }

        [Fact]
        public void OrderMailRefusesIncompleteBillingFields()
        {
            // The sixth entry must be two upper-case letters, so "ch" and "CHE" are refused below.
            var fields = new[] { "Anna Muster", "Bahnhofstrasse", "1", "8000", "Zürich", "CH" };
            // The body carries the device code in its upper-case form, followed by CRLF, even when
            // it is given in lower case.
            Assert.Contains("Device: " + Device + "\r\n", LicenseOrder.OrderBody(Device.ToLowerInvariant(), fields));
            Assert.Throws<InvalidOperationException>(() => LicenseOrder.OrderBody(Device, null));
            Assert.Throws<InvalidOperationException>(() => LicenseOrder.OrderBody(Device, new[] { "Anna", "Strasse", "1", "8000", "Zürich" }));
            // A blank value, one of 71 characters and one with a line break are each refused in
            // the second field.
            foreach (string bad in new[] { " ", new string('x', 71), "Zeile\nZwei" })
            {
                var broken = (string[])fields.Clone();
                broken[1] = bad;
                Assert.Throws<InvalidOperationException>(() => LicenseOrder.OrderBody(Device, broken));
            }
            foreach (string country in new[] { "ch", "CHE" })
            {
                var broken = (string[])fields.Clone();
                broken[5] = country;
                Assert.Throws<InvalidOperationException>(() => LicenseOrder.OrderBody(Device, broken));
            }
            // A malformed device code raises InvalidDataException, a different type from the
            // InvalidOperationException thrown for billing-field errors.
            Assert.Throws<InvalidDataException>(() => LicenseOrder.OrderBody("TT-1234", fields));
        }

        [Fact]
        public void TransferMailNamesTheLicenceAndRefusesAnInvalidDeviceCode()
        {
            var licence = new LicenseInfo { Customer = "Anna Muster", CustomerEmail = "anna@example.org", LicenseId = "5d0c2a3e-1111-4a4a-9c9c-0123456789ab" };
            string body = LicenseTransfer.Body(Device.ToLowerInvariant(), licence);
            Assert.Contains("anna@example.org", body);
            Assert.Contains(licence.LicenseId, body);
            Assert.Contains(Device, body);
            // An unreadable code is refused even though the licence passed is null.
            Assert.Throws<InvalidDataException>(() => LicenseTransfer.Body("kein Code", null));
        }
    }
}
