using System;
using System.Windows.Forms;

namespace WinFormsService2
{
    internal static class Program
    {
        /// <summary>
        ///  The login box first; the licence window only after the right password.
        /// </summary>
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            using (PasswordForm passwordForm = new PasswordForm())
            {
                if (passwordForm.ShowDialog() == DialogResult.OK)
                {
                    Application.Run(new License());
                }
            }
        }
    }
}
