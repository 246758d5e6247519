using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Dorbefen.FlexProfiles.ManagementConsole
{
    // A description over a marquee bar. While the dialog is shown, TimerTick is raised every
    // Interval milliseconds until a handler sets Cancel.
    public class ProgressDialog : Form
    {
        private readonly Label description = new Label { AutoEllipsis = true, Location = new Point(12, 12), Size = new Size(336, 20) };

        private readonly Timer timer = new Timer();

        private bool disposeWhenClosed;

        public ProgressDialog(string title, string description)
        {
            Text = title;
            Description = description;
            Controls.Add(this.description);
            Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(12, 40), Size = new Size(336, 20) });
            ClientSize = new Size(360, 72);
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            timer.Tick += delegate
            {
                CancelEventArgs e = new CancelEventArgs();
                TimerTick?.Invoke(this, e);
                if (e.Cancel)
                {
                    timer.Stop();
                }
            };
        }

        public event CancelEventHandler TimerTick;

        public string Description
        {
            get => description.Text;
            set => description.Text = value;
        }

        public int Interval
        {
            get => timer.Interval;
            set => timer.Interval = value;
        }

        // Under Mono, a dialog disposed inside its own modal loop makes the next message box end at
        // once and leaves the loop running; a Dispose that arrives while the dialog is shown
        // therefore waits until ShowDialog returns.
        public new DialogResult ShowDialog(IWin32Window owner)
        {
            DialogResult result = base.ShowDialog(owner);
            if (disposeWhenClosed)
            {
                Dispose();
            }

            return result;
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Modal)
            {
                disposeWhenClosed = true;
                return;
            }

            if (disposing)
            {
                timer.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
