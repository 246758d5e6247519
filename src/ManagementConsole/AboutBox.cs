using Microsoft.Win32;
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Dorbefen.FlexProfiles.ManagementConsole
{
    // The "About" entry of a window's system menu, and the dialog it opens.
    public class AboutBox : Form
    {
        private const int WM_SYSCOMMAND = 0x0112;

        private const int MF_SEPARATOR = 0x0800;

        /// <summary>
        /// Windows requires system menu command ids below 0xF000 and keeps the low four bits of
        /// WM_SYSCOMMAND's wParam for itself. This id fits both rules.
        /// </summary>
        private const int IDM_ABOUT = 0x0100;

        public AboutBox()
        {
            Assembly assembly = typeof(AboutBox).Assembly;
            // Null when the assembly has no product attribute; the label and title then show
            // nothing in its place.
            string product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(232, 72), Size = new Size(75, 25) };
            Controls.Add(new Label { Text = $"{product}\r\nVersion {assembly.GetName().Version}", Location = new Point(12, 12), Size = new Size(296, 50) });
            Controls.Add(ok);
            AcceptButton = CancelButton = ok;
            ClientSize = new Size(320, 108);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "About " + product;
        }

        /// <summary>
        /// Each call appends another separator and item, so call it once per window.
        /// </summary>
        public static void AddMenuItem(IntPtr window)
        {
            IntPtr menu = NativeMethods.GetSystemMenu(window, false);
            if (menu != IntPtr.Zero)
            {
                NativeMethods.AppendMenu(menu, MF_SEPARATOR, UIntPtr.Zero, null);
                NativeMethods.AppendMenu(menu, 0, (UIntPtr)IDM_ABOUT, "&About...");
            }
        }

        /// <summary>
        /// Meant to be called from the window's message handler. Every other message passes through
        /// untouched.
        /// </summary>
        public static void ProcessMessage(Message message)
        {
            if (message.Msg == WM_SYSCOMMAND && (int)message.WParam == IDM_ABOUT)
            {
                using (AboutBox box = new AboutBox())
                {
                    box.ShowDialog(Control.FromHandle(message.HWnd));
                }
            }
        }
    }
}
