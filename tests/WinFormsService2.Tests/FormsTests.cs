/*
 * Tests for the License and PasswordForm windows that click their buttons and check the message
 * boxes, the text boxes and the settings file left behind. Answering runs a button's action while
 * a timer closes each message box and records its text, and it answers any open-file dialog with a
 * given path. OpenLicense writes the settings file first, because the License form reads it and
 * validates the license when it loads. All tests share one appsettings.json in the base directory,
 * so each test rewrites it before opening a form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using WorkerServiceACM_V5;
using Xunit;

namespace WinFormsService2.Tests
{
    /// <summary>
    /// Drives the forms in a real window (Mono, under Xvfb), through their own buttons.
    /// </summary>
    public class FormsTests
    {
        /// <summary>
        /// This is the same path that License_Load and PasswordForm_Load build from the base
        /// directory, so writing here decides what the forms load.
        /// </summary>
        private static readonly string Settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

        /// <summary>
        /// Runs action and closes each message box that it shows (under Mono a Form of its own),
        /// returning their texts; an open-file dialog (also a Form under Mono) is answered with file.
        /// </summary>
        private static List<string> Answering(Action action, string file = null)
        {
            var said = new List<string>();
            // A WinForms timer ticks through the message loop, and a modal message box or dialog
            // keeps pumping that loop, so the ticks still run while action is blocked inside one.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // The list is copied because closing a box removes it from
                    // Application.OpenForms while the loop runs.
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (box.GetType().Name == "MessageBoxForm")
                        {
                            said.Add((string)Private(box, box.GetType(), "msgbox_text"));
                            box.Close();
                        }
                        else if (box.GetType().Name == "DialogForm")
                        {
                            // The dialog form's owner field holds the FileDialog, so typing the
                            // path into its file name box and pressing its button returns OK with
                            // that FileName.
                            object dialog = Private(box, box.GetType(), "owner");
                            ((ComboBox)Private(dialog, typeof(FileDialog), "fileNameComboBox")).Text = file;
                            ((Button)Private(dialog, typeof(FileDialog), "openSaveButton")).PerformClick();
                        }
                    }
                };
                timer.Start();
                // The timer is disposed once action returns, so only boxes shown during action are
                // answered and recorded.
                action();
            }
            return said;
        }

        private static object Private(object owner, Type type, string field)
        {
            return type.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Single throws unless exactly one control in the whole tree, nested ones included,
            // has this name.
            return (T)form.Controls.Find(name, true).Single();
        }

        private static License OpenLicense(string settings, List<string> said)
        {
            File.WriteAllText(Settings, settings);
            var license = new License();
            // Show raises Load, and the startup validation in Load opens a message box, so its
            // text goes into said.
            said.AddRange(Answering(license.Show));
            return license;
        }

        [Fact]
        public void LoginSavesTheDefaultPasswordOfTheSettingsOnFirstLoadAndAcceptsIt()
        {
            // The test relies on this delete leaving no saved password, so that Load stores the
            // DefaultPassword from the settings written next.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "password.dat"));
            File.WriteAllText(Settings, "{\"DefaultPassword\":\"chosen at install\"}");
            using (var login = new PasswordForm())
            {
                login.Show();
                TextBox password = Find<TextBox>(login, "txtPassword");
                password.Text = "defaultpassword";
                // Only the value from the settings is accepted, so this guess gets one "Invalid
                // Password" box.
                Assert.Equal(new[] { "Invalid Password" }, Answering(Find<Button>(login, "btnSubmit").PerformClick));
                password.Text = "chosen at install";
                // No box appears on success, because the form sets DialogResult to OK and closes
                // without one.
                Assert.Empty(Answering(Find<Button>(login, "btnSubmit").PerformClick));
                Assert.Equal(DialogResult.OK, login.DialogResult);
            }
        }

        [Fact]
        public void LoginRefusesAnotherPassword()
        {
            using (var login = new PasswordForm())
            {
                login.Show();
                Find<TextBox>(login, "txtPassword").Text = "another";
                Assert.Equal(new[] { "Invalid Password" }, Answering(Find<Button>(login, "btnSubmit").PerformClick));
                // A refused password leaves DialogResult unset and the window open.
                Assert.NotEqual(DialogResult.OK, login.DialogResult);
                Assert.True(login.Visible);
            }
        }

        [Fact]
        public void LicenseWindowBindsTheSettingsAndShowsTheDeviceIdOnLoad()
        {
            var said = new List<string>();
            // The PublicKey is empty, so the startup check fails its all-non-empty test and shows
            // only the no-license message.
            using (License license = OpenLicense("{\"LicenseData\":\"data\",\"LicenseSignature\":\"signature\",\"PublicKey\":\"\"}", said))
            {
                Assert.Equal("data", Find<TextBox>(license, "licenseDataTextBox").Text);
                Assert.Equal("signature", Find<TextBox>(license, "signedLicenseTextBox").Text);
                Assert.Equal(DeviceIdentifier.GetDeviceIdentifier(), Find<TextBox>(license, "deviceIdTextBox").Text);
                Assert.Equal(new[] { "No license found. Please upload a valid license." }, said);
            }
        }

        [Fact]
        public void PublicKeyEnteredAndSavedLandsInTheSettings()
        {
            using (License license = OpenLicense("{\"PublicKey\":\"old\"}", new List<string>()))
            {
                Button loadKeys = Find<Button>(license, "loadKeysButton");
                // The first click switches to editing and copies the saved key into the
                // now-visible box.
                Assert.Equal(new[] { "You can now enter your public key manually." }, Answering(loadKeys.PerformClick));
                TextBox publicKey = Find<TextBox>(license, "publicKeyTextBox");
                Assert.Equal("old", publicKey.Text);
                publicKey.Text = "new key";
                // The second click saves through SaveConfig, whose box comes first, and only then
                // reports the key.
                Assert.Equal(new[] { "Configuration saved.", "Public key saved." }, Answering(loadKeys.PerformClick));
                // The settings are written indented, which puts a space after each colon.
                Assert.Contains("\"PublicKey\": \"new key\"", File.ReadAllText(Settings));
                Assert.True(publicKey.ReadOnly);
            }
        }

        [Fact]
        public void ValidateLicenseChecksWhatTheBoxesHold()
        {
            // A real RSA public key, taken from the system's trust store: no key pair is made.
            X509Certificate certificate;
            using (Stream roots = File.OpenRead("/etc/ssl/certs/ca-certificates.crt"))
            {
                certificate = new X509CertificateParser().ReadCertificates(roots).First(c => c.GetPublicKey() is RsaKeyParameters);
            }
            string deviceId = DeviceIdentifier.GetDeviceIdentifier();
            using (License license = OpenLicense("{}", new List<string>()))
            {
                Find<TextBox>(license, "licenseDataTextBox").Text = deviceId + ";0250";
                // The signature is zeros of the modulus byte length (for example 256 bytes for a
                // 2048-bit key), so it has the right size but, as asserted, does not verify.
                Find<TextBox>(license, "signedLicenseTextBox").Text = Convert.ToBase64String(new byte[((RsaKeyParameters)certificate.GetPublicKey()).Modulus.BitLength / 8]);
                TextBox publicKey = Find<TextBox>(license, "publicKeyTextBox");
                // The key is given as base64 of the certificate's encoded SubjectPublicKeyInfo.
                publicKey.Text = Convert.ToBase64String(certificate.CertificateStructure.SubjectPublicKeyInfo.GetEncoded());
                Button validate = Find<Button>(license, "validateButton");
                // The Validate button reads the text boxes rather than the settings, so these
                // unsaved values are what get checked.
                Assert.Equal(new[] { "Invalid license key or device. Please request a new license with your Windows Guid." }, Answering(validate.PerformClick));
                publicKey.Text = "";
                // Emptying any one of the four boxes ends in the no-license message before any
                // validation runs.
                Assert.Equal(new[] { "No license found. Please upload a valid license." }, Answering(validate.PerformClick));
            }
        }

        [Fact]
        public void CopyPutsTheDeviceIdOnTheClipboard()
        {
            using (License license = OpenLicense("{}", new List<string>()))
            {
                Assert.Equal(new[] { "Device ID copied to clipboard." }, Answering(Find<Button>(license, "btnCopyDeviceId").PerformClick));
                Assert.Equal(DeviceIdentifier.GetDeviceIdentifier(), Clipboard.GetText());
            }
        }

        [Fact]
        public void UploadLicenseSavesATwoLineFileAndRefusesAnyOtherShape()
        {
            // A random temporary folder keeps the license files apart from other runs.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string twoLines = Path.Combine(folder, "two.lic"), oneLine = Path.Combine(folder, "one.lic");
            File.WriteAllLines(twoLines, new[] { "data", "signature" });
            File.WriteAllLines(oneLine, new[] { "data" });
            using (License license = OpenLicense("{\"LicenseData\":\"old\"}", new List<string>()))
            {
                Button upload = Find<Button>(license, "uploadLicenseButton");
                // The order is SaveConfig's box, the upload message, then startup validation,
                // which finds no PublicKey in the settings.
                Assert.Equal(new[] { "Configuration saved.", "License uploaded and saved.", "No license found. Please upload a valid license." },
                    Answering(upload.PerformClick, twoLines));
                Assert.Equal("data", Find<TextBox>(license, "licenseDataTextBox").Text);
                Assert.Equal("signature", Find<TextBox>(license, "signedLicenseTextBox").Text);
                string saved = File.ReadAllText(Settings);
                Assert.Contains("\"LicenseData\": \"data\"", saved);
                Assert.Contains("\"LicenseSignature\": \"signature\"", saved);

                // A one-line file is refused before the settings are touched, so the saved file
                // stays byte for byte the same.
                Assert.Equal(new[] { "Invalid license file format." }, Answering(upload.PerformClick, oneLine));
                Assert.Equal(saved, File.ReadAllText(Settings));
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SaveAndCloseWritesTheSettingsAndCloses()
        {
            License license = OpenLicense("{\"Org_Num\":\"1001\"}", new List<string>());
            Assert.Equal(new[] { "Configuration saved." }, Answering(Find<Button>(license, "saveAndCloseButton").PerformClick));
            // SaveConfig writes the whole dictionary back, so keys the form never binds survive;
            // line endings are normalised for the platform.
            Assert.Equal("{\n  \"Org_Num\": \"1001\"\n}", File.ReadAllText(Settings).Replace("\r\n", "\n"));
            // A form opened with Show is disposed when it is closed.
            Assert.True(license.IsDisposed);
        }
    }
}
