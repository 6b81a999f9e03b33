// Part of the stand-in of the environment's controls library: the tree-table model (nodes,
// columns with renderer and editor, root nodes under a sentinel, sorting) a TreeTableView shows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    public interface ITreeTableNode
    {
        ITreeTableNode Parent { get; }
        bool HasChildren { get; }
        int ChildCount { get; }
        ITreeTableNode GetChild(int nIndex);
        int GetIndex(ITreeTableNode node);
        void SwapChildren(int nIndex1, int nIndex2);
        object GetValue(int nColumnIndex);
        void SetValue(int nColumnIndex, object value);
        bool IsEditable(int nColumnIndex);
    }

    public interface ITreeTableNode2 : ITreeTableNode
    {
        string GetToolTipText(int nColumnIndex);
    }

    public class TreeTableModelEventArgs : EventArgs
    {
        public TreeTableModelEventArgs(ITreeTableNode parent, int nChildIndex, ITreeTableNode child)
        {
            Parent = parent;
            ChildIndex = nChildIndex;
            Child = child;
        }

        public ITreeTableNode Parent { get; private set; }
        public int ChildIndex { get; private set; }
        public ITreeTableNode Child { get; private set; }
    }

    internal class TreeTableModelColumn
    {
        internal string Text;
        internal HorizontalAlignment TextAlign;
        internal ITreeTableViewRenderer Renderer;
        internal ITreeTableViewEditor Editor;
        internal bool Editable;
    }

    // The plain model behind AbstractTreeTableModel: its columns, and its root nodes held as the
    // children of an invisible sentinel node.
    public class TreeTableModel
    {
        private readonly SentinelNode _sentinel = new SentinelNode();
        internal readonly List<TreeTableModelColumn> Columns = new List<TreeTableModelColumn>();

        // Raised after columns or root nodes were added, removed or reordered.
        internal event EventHandler StructureChanged;

        public ITreeTableNode Sentinel { get { return _sentinel; } }

        public int ColumnCount { get { return Columns.Count; } }

        public void AddColumn(string stText, HorizontalAlignment alignment, ITreeTableViewRenderer renderer, ITreeTableViewEditor editor, bool bEditable)
        {
            InsertColumn(Columns.Count, stText, alignment, renderer, editor, bEditable);
        }

        public void InsertColumn(int nIndex, string stText, HorizontalAlignment alignment, ITreeTableViewRenderer renderer, ITreeTableViewEditor editor, bool bEditable)
        {
            Columns.Insert(nIndex, new TreeTableModelColumn { Text = stText, TextAlign = alignment, Renderer = renderer, Editor = editor, Editable = bEditable });
            OnStructureChanged();
        }

        public void RemoveColumn(int nIndex)
        {
            Columns.RemoveAt(nIndex);
            OnStructureChanged();
        }

        public void InsertRootNode(int nIndex, ITreeTableNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            _sentinel.Children.Insert(nIndex, node);
            OnStructureChanged();
        }

        public void RemoveRootNode(int nIndex)
        {
            _sentinel.Children.RemoveAt(nIndex);
            OnStructureChanged();
        }

        public void RemoveRootNode(ITreeTableNode node)
        {
            int nIndex = _sentinel.GetIndex(node);
            if (nIndex >= 0)
            {
                RemoveRootNode(nIndex);
            }
        }

        // Stable sort of the children of node (and, if bRecursive, of all nodes below), done
        // through the node's own SwapChildren.
        public void Sort(ITreeTableNode node, bool bRecursive, IComparer comparer)
        {
            SortChildren(node, bRecursive, comparer);
            OnStructureChanged();
        }

        private static void SortChildren(ITreeTableNode node, bool bRecursive, IComparer comparer)
        {
            List<ITreeTableNode> children = new List<ITreeTableNode>();
            for (int i = 0; i < node.ChildCount; i++)
            {
                children.Add(node.GetChild(i));
            }
            List<ITreeTableNode> sorted = children.OrderBy(child => child, Comparer<ITreeTableNode>.Create((a, b) => comparer.Compare(a, b))).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int nCurrent = node.GetIndex(sorted[i]);
                if (nCurrent != i)
                {
                    node.SwapChildren(i, nCurrent);
                }
                if (bRecursive && sorted[i].HasChildren)
                {
                    SortChildren(sorted[i], true, comparer);
                }
            }
        }

        private void OnStructureChanged()
        {
            if (StructureChanged != null)
            {
                StructureChanged(this, EventArgs.Empty);
            }
        }

        private class SentinelNode : ITreeTableNode
        {
            internal readonly List<ITreeTableNode> Children = new List<ITreeTableNode>();

            public ITreeTableNode Parent { get { return null; } }
            public bool HasChildren { get { return Children.Count > 0; } }
            public int ChildCount { get { return Children.Count; } }

            public ITreeTableNode GetChild(int nIndex)
            {
                return Children[nIndex];
            }

            public int GetIndex(ITreeTableNode node)
            {
                for (int i = 0; i < Children.Count; i++)
                {
                    if (ReferenceEquals(Children[i], node))
                    {
                        return i;
                    }
                }
                return -1;
            }

            public void SwapChildren(int nIndex1, int nIndex2)
            {
                ITreeTableNode node = Children[nIndex1];
                Children[nIndex1] = Children[nIndex2];
                Children[nIndex2] = node;
            }

            public object GetValue(int nColumnIndex)
            {
                return null;
            }

            public void SetValue(int nColumnIndex, object value)
            {
                throw new NotSupportedException("The sentinel node holds no values.");
            }

            public bool IsEditable(int nColumnIndex)
            {
                return false;
            }
        }
    }

    // Base of the plug-in's models: the plug-in fills UnderlyingModel and calls RaiseChanged when
    // a node's values changed; a TreeTableView showing the model follows both.
    public abstract class AbstractTreeTableModel
    {
        private readonly TreeTableModel _underlyingModel = new TreeTableModel();

        internal event EventHandler<TreeTableModelEventArgs> Changed;

        protected internal TreeTableModel UnderlyingModel { get { return _underlyingModel; } }

        public ITreeTableNode Sentinel { get { return _underlyingModel.Sentinel; } }

        protected void RaiseChanged(TreeTableModelEventArgs e)
        {
            if (Changed != null)
            {
                Changed(this, e);
            }
        }
    }
}
