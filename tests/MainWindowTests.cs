/*
 * Tests the main window's state right after opening: its title, the label combo entries, the icon,
 * and the disabled personalization panel. Also tests that the About command sent through the
 * window procedure shows the about dialog.
 */
using ComponentFactory.Krypton.Toolkit;
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EvteToSupport.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void StartShowsTheWindowWithTheLabelCombo()
        {
            Harness.Run(h =>
            {
                h.Open();
                Assert.Equal("EvteTo Dynamic Environment Manager Helpdesk Support Tool", h.Form.Text);
                Assert.True(h.Get<KryptonPanel>("LabelPanel").Visible);
                // "<ALL>" is listed ahead of the two configured labels.
                Assert.Equal(new object[] { "<ALL>", "Branch", "HQ" }, h.Get<KryptonComboBox>("LabelCombo").Items.Cast<object>());
                Assert.NotNull(h.Form.Icon);
                // With no user selected yet, the personalization panel stays disabled.
                Assert.False(h.Get<KryptonPanel>("PersonalizationPanel").Enabled);
            });
        }

        [Fact]
        public void AboutEntryOfTheSystemMenuOpensTheAboutDialog()
        {
            Harness.Run(h =>
            {
                h.Open();
                string shown = null;
                h.OnDialog = dialog =>
                {
                    // The dialog's first control holds the product name and version on two lines.
                    shown = dialog.Text + "|" + dialog.Controls[0].Text;
                    dialog.Close();
                };
                // 0x0112 is the Windows WM_SYSCOMMAND message, sent straight to WndProc by
                // reflection. The wParam 0x0100 is the command id this test expects the form to
                // treat as its About entry.
                h.Call("WndProc", Message.Create(h.Form.Handle, 0x0112, (IntPtr)0x0100, IntPtr.Zero));
                Assert.Equal("About EvteTo Dynamic Environment Manager Helpdesk Support Tool|EvteTo Dynamic Environment Manager Helpdesk Support Tool\r\nVersion 1.0.0.0", shown);
            });
        }
    }
}
