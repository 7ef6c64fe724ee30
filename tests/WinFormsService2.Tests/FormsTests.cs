using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WorkerServiceACM_V5;
using Xunit;

namespace WinFormsService2.Tests
{
    /// <summary>
    /// Drives the forms in a real window (Mono, under Xvfb), through their own buttons.
    /// </summary>
    public class FormsTests
    {
        private static readonly string Settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

        /// <summary>
        /// Runs action and closes each message box that it shows (under Mono a Form of its own),
        /// returning their texts.
        /// </summary>
        private static List<string> Answering(Action action)
        {
            var said = new List<string>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        said.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return said;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        private static License OpenLicense(string settings, List<string> said)
        {
            File.WriteAllText(Settings, settings);
            var license = new License();
            said.AddRange(Answering(license.Show));
            return license;
        }

        [Fact]
        public void LoginSavesTheDefaultPasswordOnFirstLoadAndAcceptsIt()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "password.dat"));
            using (var login = new PasswordForm())
            {
                login.Show();
                Find<TextBox>(login, "txtPassword").Text = "defaultpassword";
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
                Assert.NotEqual(DialogResult.OK, login.DialogResult);
                Assert.True(login.Visible);
            }
        }

        [Fact]
        public void LicenseWindowBindsTheSettingsAndShowsTheDeviceIdOnLoad()
        {
            var said = new List<string>();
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
                Assert.Equal(new[] { "You can now enter your public key manually." }, Answering(loadKeys.PerformClick));
                TextBox publicKey = Find<TextBox>(license, "publicKeyTextBox");
                Assert.Equal("old", publicKey.Text);
                publicKey.Text = "new key";
                Assert.Equal(new[] { "Configuration saved.", "Public key saved." }, Answering(loadKeys.PerformClick));
                Assert.Contains("\"PublicKey\": \"new key\"", File.ReadAllText(Settings));
                Assert.True(publicKey.ReadOnly);
            }
        }

        [Fact]
        public void SaveAndCloseWritesTheSettingsAndCloses()
        {
            License license = OpenLicense("{\"Org_Num\":\"1001\"}", new List<string>());
            Assert.Equal(new[] { "Configuration saved." }, Answering(Find<Button>(license, "button1").PerformClick));
            Assert.Equal("{\n  \"Org_Num\": \"1001\"\n}", File.ReadAllText(Settings).Replace("\r\n", "\n"));
            Assert.True(license.IsDisposed);
        }
    }
}
