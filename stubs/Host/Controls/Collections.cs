// Part of the stand-in of the environment's controls library: the live, read-only collections
// a TreeTableView hands out (its rows, its selected rows in row order, its columns).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PELTELOR.ElreVia.Controls.Controls;

namespace PELTELOR.ElreVia.Controls.Collections
{
    public class TreeTableViewNodeCollection : ReadOnlyCollection<TreeTableViewNode>
    {
        internal TreeTableViewNodeCollection(IList<TreeTableViewNode> nodes)
            : base(nodes)
        {
        }
    }

    public class TreeTableViewColumnCollection : ReadOnlyCollection<TreeTableViewColumn>
    {
        internal TreeTableViewColumnCollection(IList<TreeTableViewColumn> columns)
            : base(columns)
        {
        }
    }
}
