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
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            btnCopyDeviceId = new Button();
            label5 = new Label();
            button1 = new Button();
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
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(12, 14);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(88, 15);
            label2.TabIndex = 10;
            label2.Text = "Signed License:";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(12, 132);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(49, 15);
            label3.TabIndex = 11;
            label3.Text = "License:";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(12, 181);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(87, 15);
            label4.TabIndex = 12;
            label4.Text = "Windows Guid:";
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
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(12, 231);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(65, 15);
            label5.TabIndex = 14;
            label5.Text = "Public Key:";
            label5.Visible = false;
            // 
            // button1
            // 
            button1.Location = new System.Drawing.Point(466, 321);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(107, 23);
            button1.TabIndex = 15;
            button1.Text = "Save and Close";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // License
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.SystemColors.ButtonHighlight;
            ClientSize = new System.Drawing.Size(584, 378);
            Controls.Add(button1);
            Controls.Add(label5);
            Controls.Add(btnCopyDeviceId);
            Controls.Add(label4);
            Controls.Add(label3);
            Controls.Add(label2);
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
        private Label label2;
        private Label label3;
        private Label label4;
        private Button btnCopyDeviceId;
        private Label label5;
        private Button button1;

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


                    label5.Text = "Public Key:";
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
                label5.Text = "Public Key:";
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

        private void button1_Click(object sender, EventArgs e)
        {
            SaveConfig();
            Close();
        }
    }
}
