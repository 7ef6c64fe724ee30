using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Forms;
using WorkerServiceACM_V5;

namespace WinFormsService2
{
    partial class License
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(License));
            publicKeyTextBox = new TextBox();
            deviceIdTextBox = new TextBox();
            licenseDataTextBox = new TextBox();
            signedLicenseTextBox = new TextBox();
            validateButton = new Button();
            loadKeysButton = new Button();
            uploadLicenseButton = new Button();
            label1 = new Label();
            signedLicenseLabel = new Label();
            licenseLabel = new Label();
            deviceIdLabel = new Label();
            btnCopyDeviceId = new Button();
            publicKeyLabel = new Label();
            saveAndCloseButton = new Button();
            SuspendLayout();
            // 
            // publicKeyTextBox
            // 
            publicKeyTextBox.Location = new System.Drawing.Point(12, 249);
            publicKeyTextBox.Multiline = true;
            publicKeyTextBox.Name = "publicKeyTextBox";
            publicKeyTextBox.Size = new System.Drawing.Size(561, 60);
            publicKeyTextBox.TabIndex = 0;
            publicKeyTextBox.Visible = false;
            // 
            // deviceIdTextBox
            // 
            deviceIdTextBox.Location = new System.Drawing.Point(12, 199);
            deviceIdTextBox.Name = "deviceIdTextBox";
            deviceIdTextBox.ReadOnly = true;
            deviceIdTextBox.ShortcutsEnabled = false;
            deviceIdTextBox.Size = new System.Drawing.Size(394, 23);
            deviceIdTextBox.TabIndex = 2;
            deviceIdTextBox.TextChanged += deviceIdTextBox_TextChanged;
            // 
            // licenseDataTextBox
            // 
            licenseDataTextBox.Location = new System.Drawing.Point(12, 150);
            licenseDataTextBox.Name = "licenseDataTextBox";
            licenseDataTextBox.ReadOnly = true;
            licenseDataTextBox.Size = new System.Drawing.Size(561, 23);
            licenseDataTextBox.TabIndex = 3;
            // 
            // signedLicenseTextBox
            // 
            signedLicenseTextBox.Location = new System.Drawing.Point(12, 32);
            signedLicenseTextBox.Multiline = true;
            signedLicenseTextBox.Name = "signedLicenseTextBox";
            signedLicenseTextBox.ReadOnly = true;
            signedLicenseTextBox.Size = new System.Drawing.Size(561, 97);
            signedLicenseTextBox.TabIndex = 4;
            // 
            // validateButton
            // 
            validateButton.Location = new System.Drawing.Point(151, 321);
            validateButton.Name = "validateButton";
            validateButton.Size = new System.Drawing.Size(133, 23);
            validateButton.TabIndex = 5;
            validateButton.Text = "Validate License";
            validateButton.UseVisualStyleBackColor = true;
            validateButton.Click += validateButton_Click;
            // 
            // loadKeysButton
            // 
            loadKeysButton.Location = new System.Drawing.Point(290, 321);
            loadKeysButton.Name = "loadKeysButton";
            loadKeysButton.Size = new System.Drawing.Size(170, 23);
            loadKeysButton.TabIndex = 6;
            loadKeysButton.Text = "Load Public Key Manually";
            loadKeysButton.UseVisualStyleBackColor = true;
            loadKeysButton.Click += loadKeysButton_Click;
            // 
            // uploadLicenseButton
            // 
            uploadLicenseButton.Location = new System.Drawing.Point(12, 321);
            uploadLicenseButton.Name = "uploadLicenseButton";
            uploadLicenseButton.Size = new System.Drawing.Size(133, 23);
            uploadLicenseButton.TabIndex = 8;
            uploadLicenseButton.Text = "Upload License";
            uploadLicenseButton.UseVisualStyleBackColor = true;
            uploadLicenseButton.Click += uploadLicenseButton_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(285, -56);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(38, 15);
            label1.TabIndex = 9;
            label1.Text = "label1";
            // 
            // signedLicenseLabel
            // 
            signedLicenseLabel.AutoSize = true;
            signedLicenseLabel.Location = new System.Drawing.Point(12, 14);
            signedLicenseLabel.Name = "signedLicenseLabel";
            signedLicenseLabel.Size = new System.Drawing.Size(88, 15);
            signedLicenseLabel.TabIndex = 10;
            signedLicenseLabel.Text = "Signed License:";
            // 
            // licenseLabel
            // 
            licenseLabel.AutoSize = true;
            licenseLabel.Location = new System.Drawing.Point(12, 132);
            licenseLabel.Name = "licenseLabel";
            licenseLabel.Size = new System.Drawing.Size(49, 15);
            licenseLabel.TabIndex = 11;
            licenseLabel.Text = "License:";
            // 
            // deviceIdLabel
            // 
            deviceIdLabel.AutoSize = true;
            deviceIdLabel.Location = new System.Drawing.Point(12, 181);
            deviceIdLabel.Name = "deviceIdLabel";
            deviceIdLabel.Size = new System.Drawing.Size(87, 15);
            deviceIdLabel.TabIndex = 12;
            deviceIdLabel.Text = "Windows Guid:";
            // 
            // btnCopyDeviceId
            // 
            btnCopyDeviceId.Location = new System.Drawing.Point(434, 199);
            btnCopyDeviceId.Name = "btnCopyDeviceId";
            btnCopyDeviceId.Size = new System.Drawing.Size(138, 23);
            btnCopyDeviceId.TabIndex = 13;
            btnCopyDeviceId.Text = "Copy";
            btnCopyDeviceId.UseVisualStyleBackColor = true;
            btnCopyDeviceId.Click += btnCopyDeviceId_Click;
            // 
            // publicKeyLabel
            // 
            publicKeyLabel.AutoSize = true;
            publicKeyLabel.Location = new System.Drawing.Point(12, 231);
            publicKeyLabel.Name = "publicKeyLabel";
            publicKeyLabel.Size = new System.Drawing.Size(65, 15);
            publicKeyLabel.TabIndex = 14;
            publicKeyLabel.Text = "Public Key:";
            publicKeyLabel.Visible = false;
            // 
            // saveAndCloseButton
            // 
            saveAndCloseButton.Location = new System.Drawing.Point(466, 321);
            saveAndCloseButton.Name = "saveAndCloseButton";
            saveAndCloseButton.Size = new System.Drawing.Size(107, 23);
            saveAndCloseButton.TabIndex = 15;
            saveAndCloseButton.Text = "Save and Close";
            saveAndCloseButton.UseVisualStyleBackColor = true;
            saveAndCloseButton.Click += saveAndCloseButton_Click;
            // 
            // License
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.SystemColors.ButtonHighlight;
            ClientSize = new System.Drawing.Size(584, 378);
            Controls.Add(saveAndCloseButton);
            Controls.Add(publicKeyLabel);
            Controls.Add(btnCopyDeviceId);
            Controls.Add(deviceIdLabel);
            Controls.Add(licenseLabel);
            Controls.Add(signedLicenseLabel);
            Controls.Add(label1);
            Controls.Add(uploadLicenseButton);
            Controls.Add(loadKeysButton);
            Controls.Add(validateButton);
            Controls.Add(signedLicenseTextBox);
            Controls.Add(licenseDataTextBox);
            Controls.Add(deviceIdTextBox);
            Controls.Add(publicKeyTextBox);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "License";
            Text = "License Validator";
            Load += License_Load;
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion
        private TextBox publicKeyTextBox;
        private TextBox deviceIdTextBox;
        private TextBox licenseDataTextBox;
        private TextBox signedLicenseTextBox;
        private Button validateButton;
        private Button loadKeysButton;
        private Button uploadLicenseButton;
        private Label label1;
        private Label signedLicenseLabel;
        private Label licenseLabel;
        private Label deviceIdLabel;
        private Button btnCopyDeviceId;
        private Label publicKeyLabel;
        private Button saveAndCloseButton;

        private void License_Load(object sender, EventArgs e)
        {
            // Define the configuration file path
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            _configFilePath = System.IO.Path.Combine(baseDirectory, "appsettings.json");

            // Load configuration from json
            LoadConfig();

            // Bind configuration values to form controls only at startup
            BindConfigToForm();

            // Retrieve the device ID and display it in the deviceIdTextBox
            string deviceId = DeviceIdentifier.GetDeviceIdentifier();
            deviceIdTextBox.Text = deviceId;

            // Validate the license on startup
            ValidateLicenseOnStartup();

        }

        private void LoadConfig()
        {
            if (System.IO.File.Exists(_configFilePath))
            {
                string configContent = System.IO.File.ReadAllText(_configFilePath);
                _config = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(configContent);
            }
            else
            {
                MessageBox.Show("Configuration file not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _config = new Dictionary<string, object>();
            }
        }

        private void SaveConfig()
        {
            string updatedConfigContent = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(_configFilePath, updatedConfigContent);
            MessageBox.Show("Configuration saved.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BindConfigToForm()
        {
            if (_config.ContainsKey("PublicKey")) publicKeyTextBox.Text = _config["PublicKey"].ToString();
            if (_config.ContainsKey("LicenseData")) licenseDataTextBox.Text = _config["LicenseData"].ToString();
            if (_config.ContainsKey("LicenseSignature")) signedLicenseTextBox.Text = _config["LicenseSignature"].ToString();
        }

        private void BindFormToConfig()
        {
            _config["LicenseData"] = licenseDataTextBox.Text;
            _config["LicenseSignature"] = signedLicenseTextBox.Text;
            _config["PublicKey"] = publicKeyTextBox.Text;
        }

        private void ValidateLicenseOnStartup()
        {
            string licenseData = _config.ContainsKey("LicenseData") ? _config["LicenseData"].ToString() : string.Empty;
            string licenseSignature = _config.ContainsKey("LicenseSignature") ? _config["LicenseSignature"].ToString() : string.Empty;
            string publicKey = _config.ContainsKey("PublicKey") ? _config["PublicKey"].ToString() : string.Empty;
            string deviceId = deviceIdTextBox.Text; // Assuming deviceIdTextBox has the device ID set

            if (!string.IsNullOrEmpty(licenseData) && !string.IsNullOrEmpty(licenseSignature) && !string.IsNullOrEmpty(publicKey) && !string.IsNullOrEmpty(deviceId))
            {
                try
                {
                    if (LicenseValidator.ValidateLicense(licenseData, licenseSignature, publicKey, deviceId))
                    {
                        MessageBox.Show("License key is valid. Application is now licensed.");
                    }
                    else
                    {
                        MessageBox.Show("Invalid license key or device.");
                    }
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    MessageBox.Show("Cryptographic error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unexpected error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show("No license found. Please upload a valid license.");
            }
        }


        private void loadKeysButton_Click(object sender, EventArgs e)
        {
            if (isEditingPublicKey)
            {
                try
                {
                    // Save changes
                    BindFormToConfig();
                    SaveConfig();


                    publicKeyLabel.Text = "Public Key:";
                    publicKeyTextBox.ReadOnly = true;
                    loadKeysButton.Text = "Change Public Key";
                    isEditingPublicKey = false;

                    MessageBox.Show("Public key saved.");
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    MessageBox.Show("Invalid public key format. Please enter a valid key. Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An unexpected error occurred: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                publicKeyTextBox.ReadOnly = false;
                publicKeyTextBox.Visible = true;
                publicKeyLabel.Text = "Public Key:";
                if (_config.ContainsKey("PublicKey"))
                {
                    publicKeyTextBox.Text = _config["PublicKey"].ToString();
                }
                loadKeysButton.Text = "Save";
                isEditingPublicKey = true;

                MessageBox.Show("You can now enter your public key manually.");
            }

        }

        private void saveKeysButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Save changes
                BindFormToConfig();
                SaveConfig();
                publicKeyTextBox.ReadOnly = true;

            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                MessageBox.Show("Invalid public key format. Please enter a valid key. Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("An unexpected error occurred: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        private void uploadLicenseButton_Click(object sender, EventArgs e)
        {
            // Open a file dialog to select the license file
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*";
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                string licenseFilePath = openFileDialog.FileName;
                string[] licenseFileContent = System.IO.File.ReadAllLines(licenseFilePath);

                if (licenseFileContent.Length != 2)
                {
                    MessageBox.Show("Invalid license file format.");
                    return;
                }

                try
                {
                    string licenseData = licenseFileContent[0];
                    string licenseSignature = licenseFileContent[1];

                    // Update configuration with new license data and signature
                    _config["LicenseData"] = licenseData;
                    _config["LicenseSignature"] = licenseSignature;

                    // Bind the updated configuration to the form controls
                    BindConfigToForm();
                    SaveConfig();
                    MessageBox.Show("License uploaded and saved.");

                    // Immediately validate the license
                    ValidateLicenseOnStartup();

                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    MessageBox.Show("Invalid license data or signature. Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An unexpected error occurred: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void ValidateLicenseOnLive()
        {
            string licenseData = licenseDataTextBox.Text;
            string licenseSignature = signedLicenseTextBox.Text;
            string publicKey = publicKeyTextBox.Text;
            string deviceId = deviceIdTextBox.Text; // Assuming deviceIdTextBox has the device ID set

            if (!string.IsNullOrEmpty(licenseData) && !string.IsNullOrEmpty(licenseSignature) && !string.IsNullOrEmpty(publicKey) && !string.IsNullOrEmpty(deviceId))
            {
                try
                {
                    if (LicenseValidator.ValidateLicense(licenseData, licenseSignature, publicKey, deviceId))
                    {
                        MessageBox.Show("License key is valid. Application is now licensed.");
                    }
                    else
                    {
                        MessageBox.Show("Invalid license key or device. Please request a new license with your Windows Guid.");
                    }
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    MessageBox.Show("Cryptographic error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unexpected error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show("No license found. Please upload a valid license.");
            }
        }


        private void validateButton_Click(object sender, EventArgs e)
        {
            ValidateLicenseOnLive();
        }

        private void deviceIdTextBox_TextChanged(object sender, EventArgs e)
        {

        }

        private void btnCopyDeviceId_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(deviceIdTextBox.Text);
            MessageBox.Show("Device ID copied to clipboard.");
        }

        private void saveAndCloseButton_Click(object sender, EventArgs e)
        {
            SaveConfig();
            Close();
        }
    }
}
