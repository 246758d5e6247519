/*
 * Small Windows Forms helpers that each act on a control passed in: font-based scaling for forms,
 * a hint text for edit controls, and sort arrows on list view headers. The hint and the arrows are
 * set by window messages sent to the control's native handle.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace Dorbefen.FlexProfiles.ManagementConsole.WinFormHelpers
{
    // The form is laid out for its font, so it grows with the display's text size.
    public static class DPIHelper
    {
        public static void Configure(Form form)
        {
            // Initialize depends on this mode being set first; with Font, PerformAutoScale scales
            // the form by the ratio of the current font size to the design one.
            form.AutoScaleMode = AutoScaleMode.Font;
        }

        public static void Initialize(Form form)
        {
            form.PerformAutoScale();
        }
    }
}

namespace Dorbefen.FlexProfiles.ManagementConsole
{
    public static class KryptonToolkitHelper
    {
        private const int EM_SETCUEBANNER = 0x1501;

        // Edit controls draw the hint only when they are single-line.
        public static void SetCueBanner(Control control, string text, bool multiline)
        {
            if (!multiline)
            {
                NativeMethods.SendMessage(control.Handle, EM_SETCUEBANNER, IntPtr.Zero, text);
            }
        }
    }

    public static class ListViewExtensions
    {
        private const int LVM_GETHEADER = 0x101F;

        private const int HDM_GETITEM = 0x120B;

        private const int HDM_SETITEM = 0x120C;

        private const uint HDI_FORMAT = 0x4;

        private const int HDF_SORTDOWN = 0x200;

        private const int HDF_SORTUP = 0x400;

        // Shows the sort arrow on the header of that column, and on no other.
        public static void SetSortIcon(this ListView listView, int column, SortOrder order)
        {
            IntPtr header = NativeMethods.SendMessage(listView.Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < listView.Columns.Count; i++)
            {
                // With only HDI_FORMAT in the mask, the get and set calls touch just fmt, so the
                // header text and width stay as they are.
                NativeMethods.HDITEM item = new NativeMethods.HDITEM { mask = HDI_FORMAT };
                NativeMethods.SendMessage(header, HDM_GETITEM, (IntPtr)i, ref item);
                // Both flags are cleared on every column, so an arrow left from an earlier sort
                // goes away. For column 2 and Ascending, only column 2 ends up with HDF_SORTUP.
                item.fmt &= ~(HDF_SORTDOWN | HDF_SORTUP);
                if (i == column && order != SortOrder.None)
                {
                    item.fmt |= order == SortOrder.Ascending ? HDF_SORTUP : HDF_SORTDOWN;
                }

                NativeMethods.SendMessage(header, HDM_SETITEM, (IntPtr)i, ref item);
            }
        }
    }
}
