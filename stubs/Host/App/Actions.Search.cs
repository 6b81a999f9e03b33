// The stand-in environment's batch actions that find images as other editors do: by ID through
// the image pool searcher, by file through the global image pool searcher, and in an image ID
// cell (the cell editor and renderer created by TypeGuid), an item's image through the plug-in's
// service for other plug-ins; and the action that fills library managers for them.
using System;
using System.Drawing;
using System.Linq;
using System.Drawing.Imaging;
using System.Windows.Forms;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ImagePool;

namespace PELTELOR.ElreVia.Host
{
    public partial class Actions
    {
        private static readonly Guid ImagePoolSearcherGuid = new Guid("{9FA073FA-1519-4c3e-9695-624712FC4C88}");
        private static readonly Guid GlobalImagePoolSearcherGuid = new Guid("{EEC06958-B52A-493D-AE6B-46BDE39BA11C}");
        private static readonly Guid IdCellEditorGuid = new Guid("{A9848E75-E58C-4755-84B1-F669BAE221D1}");
        private static readonly Guid IdCellRendererGuid = new Guid("{6513193D-388D-4581-8DAC-35AE89FDDDE9}");
        private static readonly Guid ImagePoolUtilitiesGuid = new Guid("{C6458530-2590-43FA-9582-B2E314A2C9AC}");

        /// <summary>The searching object in the primary project, and whether it is an application.</summary>
        private static Guid Searching(string stFullName, out bool bApplication)
        {
            Guid guid = FindObject(stFullName);
            bApplication = typeof(IApplicationObject).IsAssignableFrom(HostServices.ObjectManager.GetMetaObjectStub(Primary.Handle, guid).ObjectType);
            return guid;
        }

        private static string Describe(IMetaObjectStub mos)
        {
            return HostServices.ObjectManager.GetFullName(mos.ProjectHandle, mos.ObjectGuid) + " (project " + HostServices.ObjectManager.GetProjectByHandle(mos.ProjectHandle).Path + ")";
        }

        /// <summary>search-id ID FROM [no-global] [no-libraries]: the pool that holds the image ID, as seen from FROM.</summary>
        [HostAction("search-id")]
        void SearchId(string[] args)
        {
            bool bApplication;
            Guid from = Searching(args[1], out bApplication);
            var searcher = (IImagePoolSearcher2)ComponentManager.Singleton.CreateInstance(ImagePoolSearcherGuid);
            searcher.Initialize(Primary.Handle, from, bApplication);
            searcher.LookInGlobalImagePool = Array.IndexOf(args, "no-global") < 0;
            searcher.LookInLibraries = Array.IndexOf(args, "no-libraries") < 0;
            IImagePoolObject pool = searcher.SearchForImagePool(args[0]);
            HostServices.Out(pool == null ? args[0] + " not found" : args[0] + " found in " + Describe(pool.MetaObject));
        }

        /// <summary>global-search FILE FROM: the global pool that holds the file's image ID, or the one (created if need be) it would go to.</summary>
        [HostAction("global-search")]
        void GlobalSearch(string[] args)
        {
            bool bApplication;
            Guid from = Searching(args[1], out bApplication);
            var searcher = (IGlobalImagePoolSearcher)ComponentManager.Singleton.CreateInstance(GlobalImagePoolSearcherGuid);
            searcher.Initialize(Primary.Handle, from, bApplication);
            bool bExists;
            string stId;
            IMetaObjectStub mos = searcher.SearchForImagePool(args[0], out bExists, out stId);
            HostServices.Out("global pool " + Describe(mos) + (bExists ? ": exists as " + stId : ": does not exist yet"));
        }

        /// <summary>An image pool item of another plug-in: only the plain item interface.</summary>
        private class PlainImagePoolItem : IImagePoolItem
        {
            public string ID { get; set; }
            public string FileID { get; set; }
            public Image Image { get; set; }
        }

        /// <summary>extern-image POOL ID: the image of the pool's item ID, set by the plug-in's service for other plug-ins into a plain item.</summary>
        [HostAction("extern-image")]
        void ExternImage(string[] args)
        {
            Guid poolGuid = FindObject(args[0]);
            var pool = (IImagePoolObject)HostServices.ObjectManager.GetObjectToRead(Primary.Handle, poolGuid).Object;
            IImagePoolItem poolItem = pool.GetImagePoolItemFromID(args[1]) ?? throw new ArgumentException("No item " + args[1] + " in " + args[0]);
            var item = new PlainImagePoolItem { ID = poolItem.ID, FileID = poolItem.FileID };
            var utilities = (IImagePoolUtilities)ComponentManager.Singleton.CreateInstance(ImagePoolUtilitiesGuid);
            utilities.SetImageInImagePoolItem(item, Primary.Handle, poolGuid);
            HostServices.Out("extern image " + item.ID + ": " + (item.Image == null ? "no image" : item.Image.Width + "x" + item.Image.Height));
        }

        /// <summary>lib-item LIBMAN NAMESPACE LIBRARY [placeholder]: a library reference; NAMESPACE A.B makes B a dependency of A; LIBRARY is the display name of its resolution, naming a library project by its Id.</summary>
        [HostAction("lib-item")]
        void LibItem(string[] args)
        {
            IMetaObject mo = HostServices.ObjectManager.GetObjectToModify(Primary.Handle, FindObject(args[0]));
            string[] path = args[1].Split('.');
            LibManItem item = Array.IndexOf(args, "placeholder") > 2 ? (LibManItem)new PlaceholderLibManItem() : new ManagedLibManItem();
            item.Set(path[path.Length - 1], args[2]);
            ((LibManObject)mo.Object).AddItem(path, item);
            HostServices.ObjectManager.SetObject(mo, true);
            HostServices.Out("library " + args[1] + " -> " + args[2] + " in " + args[0]);
        }

        /// <summary>
        /// id-cell FROM ID OUT.png [type]: an image ID cell of another editor, searching from FROM:
        /// with `type`, ID is typed into the cell through the ID cell editor; the cell is then
        /// drawn by the ID cell renderer into OUT.png.
        /// </summary>
        [HostAction("id-cell")]
        void IdCell(string[] args)
        {
            bool bApplication;
            Guid from = Searching(args[0], out bApplication);
            var editor = (IImagePoolItemTreeTableViewEditor)ComponentManager.Singleton.CreateInstance(IdCellEditorGuid);
            var renderer = (IImagePoolItemTreeTableViewRenderer)ComponentManager.Singleton.CreateInstance(IdCellRendererGuid);
            editor.Initialize(Primary.Handle, from, bApplication);
            renderer.Initialize(Primary.Handle, from, bApplication);
            editor.ExceptionDuringEditing += ex => HostServices.Report("id cell", ex);
            var model = new IdCellModel(renderer, editor, Array.IndexOf(args, "type") > 2 ? "" : args[1]);
            using (var view = new TreeTableView { Size = new Size(300, 60), Model = model, BackColor = Color.White, ForeColor = Color.Black })
            {
                view.CreateControl();
                view.Columns[0].Width = 280;
                if (Array.IndexOf(args, "type") > 2)
                {
                    view.Nodes[0].BeginEdit(0);
                    view.Controls.OfType<TextBox>().First().Text = args[1];
                    view.Nodes[0].EndEdit(0, false);
                    HostServices.Out("id cell: accepted " + model.Value);
                }
                using (var bitmap = new Bitmap(view.Width, view.Height))
                {
                    view.DrawToBitmap(bitmap, new Rectangle(Point.Empty, view.Size));
                    bitmap.Save(HostServices.LocalPath(args[2]), ImageFormat.Png);
                }
            }
            HostServices.Out("id cell " + model.Value + " drawn to " + args[2]);
        }

        /// <summary>One column of image IDs with the given renderer and editor, one row.</summary>
        private class IdCellModel : AbstractTreeTableModel
        {
            public IdCellModel(ITreeTableViewRenderer renderer, ITreeTableViewEditor editor, string stValue)
            {
                UnderlyingModel.AddColumn("Image", HorizontalAlignment.Left, renderer, editor, true);
                UnderlyingModel.InsertRootNode(0, new Node { Model = this });
                Value = stValue;
            }

            public string Value;

            private class Node : ITreeTableNode
            {
                public IdCellModel Model;
                public ITreeTableNode Parent { get { return null; } }
                public bool HasChildren { get { return false; } }
                public int ChildCount { get { return 0; } }
                public ITreeTableNode GetChild(int nIndex) { return null; }
                public int GetIndex(ITreeTableNode node) { return -1; }
                public void SwapChildren(int nIndex1, int nIndex2) { }
                public object GetValue(int nColumnIndex) { return Model.Value; }
                public void SetValue(int nColumnIndex, object value) { Model.Value = (string)value; }
                public bool IsEditable(int nColumnIndex) { return true; }
            }
        }
    }
}
