/*
 * Windows Forms window whose constructor only builds its designer-generated controls.
 */
using System.Windows.Forms;

namespace WinFormsService2
{
    public partial class PasswordForm : Form
    {
        public PasswordForm()
        {
            InitializeComponent();
        }
    }
}
