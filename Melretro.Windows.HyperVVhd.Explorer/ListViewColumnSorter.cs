using System;
using System.Collections;
using System.Windows.Forms;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Melretro.Windows.HyperVVhd.Explorer
{
    /// <summary>
    /// Comparer for a ListView's ListViewItemSorter. It compares the SortColumn subitem text, and
    /// compares numerically when that text carries a size unit.
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        private CaseInsensitiveComparer ObjectCompare;

        public ListViewColumnSorter()
        {
            Order = SortOrder.Ascending;
            ObjectCompare = new CaseInsensitiveComparer( CultureInfo.CurrentCulture );
        }

        public Int32 SortColumn { get; set; }

        public SortOrder Order { get; set; }

        public Int32 Compare( Object x, Object y )
        {
            Int32 compareResult = 0;
            ListViewItem itemX = ( ListViewItem )x;
            ListViewItem itemY = ( ListViewItem )y;
            String nameX = itemX.SubItems[SortColumn].Text;
            String nameY = itemY.SubItems[SortColumn].Text;
            // Text containing kb, mb, gb or Bytes, in any case, counts as a size. The unit is
            // stripped and the rest is parsed as a decimal under the current culture, so "1,024
            // KB" gives 1024 where the comma groups thousands; the unit then scales it to bytes.
            Regex sizeCheck = new Regex( "(kb|mb|gb|Bytes)", RegexOptions.IgnoreCase );
            String[] units = { "BYTES", "KB", "MB", "GB" };
            Func<String, Decimal> bytes = name => Decimal.Parse( sizeCheck.Replace( name, String.Empty ), CultureInfo.CurrentCulture ) * ( Decimal )Math.Pow( 1024, Array.IndexOf( units, sizeCheck.Match( name ).Value.ToUpperInvariant() ) );

            // If it is a Size of File
            // update the variable nameX with the file size
            if( sizeCheck.IsMatch( nameX ) )
            {
                // Convert the size of the File item in the List box into a long Number
                Decimal itemX_value = bytes( nameX );
                Decimal itemY_value = bytes( nameY );
                compareResult = ObjectCompare.Compare( itemX_value, itemY_value );
            }
            else
            {
                compareResult = ObjectCompare.Compare( nameX, nameY );
            }

            // SortOrder.None returns 0, so every item compares equal.
            if( this.Order == SortOrder.Ascending )
            {
                return compareResult;
            }
            else if( this.Order == SortOrder.Descending )
            {
                return ( -compareResult );
            }
            else
            {
                return 0;
            }
        }

        // Respond to a single click by setting the sort column and 
        // sort order.
        public void SortBy( Int32 column, ListView listView )
        {
            // Clicking the same column toggles direction. A new column always starts ascending.
            if( column == SortColumn )
            {
                // Reverse the current sort direction for this column.
                if( Order == SortOrder.Ascending )
                {
                    Order = SortOrder.Descending;
                }
                else
                {
                    Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Sort on a new column.
                SortColumn = column;
                Order = SortOrder.Ascending;
            }

            // Sort.
            listView.Sort();
        }
    }
}
