using ComponentFactory.Krypton.Toolkit;
using System;
using System.Windows.Forms;

namespace Dorbefen.FlexProfiles.Support
{
    /// <summary>Shows a user's log read-only and lets the user switch between the user's logs.</summary>
    public class LogViewer : Form
    {
        public LogViewer(string user, string logName, string logPath, bool allowForcedDebugLogging)
        {
            throw new NotImplementedException();
        }

        public void SetLogFiles(KryptonContextMenuItemCollection items) => throw new NotImplementedException();
    }
}
