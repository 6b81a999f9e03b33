using System.Windows.Forms;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.Options;

namespace PELTELOR.ElreVia.ImagePool
{   //TreeTableView that stores its column widths
    /// <summary>
    /// Persists column widths per user under the given option subkey. Automatic column fitting is
    /// turned off so that stored widths apply.
    /// </summary>
    internal class ColumnWidthPreservingTreeTableView
        : TreeTableView
    {   //retrieval methods
        //sets KeepColumnWidthsAdjusted to false
        //changes on user column width change automatically assigned

        /// <summary>
        /// construct
        /// </summary>
        public ColumnWidthPreservingTreeTableView(string SUB_KEY)
        {   //default behaviour
            this._SUB_KEY = SUB_KEY;
            this.KeepColumnWidthsAdjusted = false;
            //register event handler
            this.ColumnWidthChanged += new System.EventHandler(this.OnTreeTableViewColumnWidthChanged);
        }

        public void SetSubKey(string SUB_KEY)
        {
            this._SUB_KEY = SUB_KEY;
        }

        /// <summary>
        /// called whenever a column width changes, f.i. if user changes width with his mouse or keeptogglecolumnsize is toggled
        /// </summary>
        void OnTreeTableViewColumnWidthChanged(object sender, System.EventArgs e)
        {   //store current column widths
            // Widths are stored only while the left mouse button is down, so programmatic width
            // changes such as toggles do not overwrite the saved user widths.
            if ((Control.MouseButtons & MouseButtons.Left) != 0) //set by user mouse (toggle has no mouse button set)
            {
                int[] Widths = new int[this.Columns.Count];
                for (int i = 0; i < Widths.Length; i++)
                {
                    Widths[i] = this.Columns[i].Width;
                }
                this.TTVColumnWidths = Widths;
            }
        }

        public void OnCloseObject()
        {
            int[] Widths = new int[this.Columns.Count];
            for (int i = 0; i < Widths.Length; ++i)
            {
                Widths[i] = this.Columns[i].Width;
            }

            this.TTVColumnWidths = Widths;
        }

        /// <summary>
        /// retrieve and write internal column width
        /// </summary>
        public int[] TTVColumnWidths
        {
            get
            {
                if (OptionKeyUser.HasValue(TTV_COLUMN_WIDTHS, typeof(int[])))
                {
                    return (int[])OptionKeyUser[TTV_COLUMN_WIDTHS];
                }
                else
                {
                    return new int[0];
                }
            }
            // A null value is ignored and leaves the stored widths unchanged.
            set
            {
                if (value is not null)
                {
                    OptionKeyUser[TTV_COLUMN_WIDTHS] = value;
                }
            }
        }

        /// <summary>
        /// update managed column width
        /// </summary>
		public void UpdateColumnWidths()
        {
            // With no stored widths, the columns are left unchanged. If fewer widths are stored
            // than there are columns, the extra columns keep their current width.
            int[] columnWidths = this.TTVColumnWidths;
            if(columnWidths.Length == 0)
            {
                return;
            }
            for(int i = 0; i < Columns2.Count; i++)
            {
                if(columnWidths.Length <= i)
                    break;
                Columns2[i].Width = columnWidths[i];
            }
        }

        /// <summary>
        /// wellknown option subkey specification
        /// </summary>
        IOptionKey OptionKeyUser
        {
            // Opens or creates the subkey on every access; _SUB_KEY must be set before any width
            // is read or written.
            get
            {
                return APEnvironment.OptionStorage.GetRootKey(OptionRoot.User).CreateSubKey(_SUB_KEY);
            }
        }

        private string _SUB_KEY;
        const string TTV_COLUMN_WIDTHS = "TTVColumnWidths";
    }
}
