using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Dorbefen.FlexProfiles.ManagementConsole
{
    // A list view that shows EmptyText in its client area while it has no rows.
    public class EmptyListView : ListView
    {
        private const int WM_PAINT = 0x000F;

        private string emptyText = string.Empty;

        // Under Mono the rows are drawn by a child control that Mono keeps out of Controls; the
        // text is drawn on that control. On Windows there is none, and WM_PAINT draws it.
        public EmptyListView()
        {
            if (typeof(ListView).GetField("item_control", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(this) is Control rows)
            {
                rows.Paint += (sender, e) => DrawEmptyText(e.Graphics, rows.ClientRectangle);
            }
        }

        public string EmptyText
        {
            get => emptyText;
            set
            {
                emptyText = value ?? string.Empty;
                Invalidate(true);
            }
        }

        // As the Windows list view does, the image list's handle is made with the list's, so images
        // added after that are copied at once and may be disposed by the caller.
        protected override void OnHandleCreated(System.EventArgs e)
        {
            base.OnHandleCreated(e);
            _ = SmallImageList?.Handle;
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT)
            {
                using (Graphics graphics = CreateGraphics())
                {
                    DrawEmptyText(graphics, ClientRectangle);
                }
            }
        }

        private void DrawEmptyText(Graphics graphics, Rectangle bounds)
        {
            if (Items.Count == 0 && emptyText.Length > 0)
            {
                bounds.Height = Font.Height * 4;
                TextRenderer.DrawText(graphics, emptyText, Font, bounds, SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
