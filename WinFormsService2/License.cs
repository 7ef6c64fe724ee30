/*
 * Windows Forms window whose constructor only builds the designer-generated controls.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Forms;

namespace WinFormsService2
{
    public partial class License : Form
    {
        private Dictionary<string, object> _config;
        private string _configFilePath;
        private bool isEditingPublicKey = false;
        /// <summary>
        /// Plain public fields, so callers read and assign these three strings directly.
        /// </summary>
        public string LicenseData;
        public string LicenseSignature;
        public string PublicKey;

        public License()
        {
            InitializeComponent();
        }
    }
}
