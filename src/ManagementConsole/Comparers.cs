using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Dorbefen.FlexProfiles.ManagementConsole
{
    // Orders list view rows by one column; Descending reverses the order.
    public abstract class ColumnComparer : IComparer
    {
        protected ColumnComparer(int column, SortOrder sorting)
        {
            Column = column;
            Sorting = sorting;
        }

        public int Column { get; set; }

        public SortOrder Sorting { get; set; }

        public int Compare(object x, object y)
        {
            // Both rows must be ListViewItems with more than Column subitems, or the cast or the
            // index throws.
            int result = Compare(((ListViewItem)x).SubItems[Column], ((ListViewItem)y).SubItems[Column]);
            return Sorting == SortOrder.Descending ? -result : result;
        }

        protected abstract int Compare(ListViewItem.ListViewSubItem x, ListViewItem.ListViewSubItem y);
    }

    public class ColumnTextComparer : ColumnComparer
    {
        private readonly Comparison<string> comparison;

        public ColumnTextComparer(int column, SortOrder sorting, Comparison<string> comparison)
            : base(column, sorting)
        {
            this.comparison = comparison;
        }

        /// <summary>
        /// The comparer is bound here, so a null comparer throws at construction.
        /// </summary>
        public ColumnTextComparer(int column, SortOrder sorting, IComparer<string> comparer)
            : this(column, sorting, comparer.Compare)
        {
        }

        protected override int Compare(ListViewItem.ListViewSubItem x, ListViewItem.ListViewSubItem y) => comparison(x.Text, y.Text);
    }

    public class ColumnTagComparer : ColumnComparer
    {
        private readonly IComparer comparer;

        public ColumnTagComparer(int column, SortOrder sorting, IComparer comparer)
            : base(column, sorting)
        {
            this.comparer = comparer;
        }

        /// <summary>
        /// Sorting by Tag lets a column order by a stored value rather than by the text it shows.
        /// </summary>
        protected override int Compare(ListViewItem.ListViewSubItem x, ListViewItem.ListViewSubItem y) => comparer.Compare(x.Tag, y.Tag);
    }

    // Orders titles such as "Office\Word" folder by folder, a folder's own titles before its
    // subfolders, then by name.
    public static class ConfigNameComparer
    {
        private static readonly char[] Separators = { '\\', '/' };

        public static int Compare(string x, string y)
        {
            string[] left = x.Split(Separators);
            string[] right = y.Split(Separators);
            // The last segment is the name, so only the folders the two have in common are
            // compared. For "A\B\x" against "A\y", only "A" is compared.
            for (int i = 0; i < Math.Min(left.Length, right.Length) - 1; i++)
            {
                int folder = string.Compare(left[i], right[i], StringComparison.CurrentCultureIgnoreCase);
                if (folder != 0)
                {
                    return folder;
                }
            }

            if (left.Length != right.Length)
            {
                // Fewer segments sort first: "A\y" before "A\B\x", and "b" before "a\x".
                return left.Length - right.Length;
            }

            return string.Compare(left[left.Length - 1], right[right.Length - 1], StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
