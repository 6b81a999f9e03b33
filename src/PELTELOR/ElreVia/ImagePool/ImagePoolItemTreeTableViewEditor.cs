using System;
using System.Windows.Forms;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Tuple/List editor on a treetableview like ImagePoolItemCollectionEditorView, Implementation of <see cref="IImagePoolItemTreeTableViewEditor"/>
	/// </summary>
	[TypeGuid("{A9848E75-E58C-4755-84B1-F669BAE221D1}")]
	internal sealed class ImagePoolItemTreeTableViewEditor : TextBoxTreeTableViewEditor, IImagePoolItemTreeTableViewEditor
	{
		#region - Beginn - METHODS

		/// <summary>
		/// Initialize editing
		/// </summary>
		/// <param name="node"></param>
		/// <param name="nColumnIndex"></param>
		/// <param name="cImmediate"></param>
		/// <param name="bEditComplete"></param>
		/// <returns></returns>
		public override Control BeginEdit(TreeTableViewNode node, int nColumnIndex, char cImmediate,
			ref bool bEditComplete)
		{
			// The base editor creates the control first; only a TextBox editing an IImagePoolItem
			// has its text replaced with the item's ID instead of the default cell text.
			Control result = base.BeginEdit(node, nColumnIndex, cImmediate, ref bEditComplete);

			object value = node.CellValues[nColumnIndex];
			if (result is TextBox && value is IImagePoolItem)
			{
				TextBox textBox = (TextBox) result;
				IImagePoolItem item = (IImagePoolItem) value;
				textBox.Text = item.ID;
			}

			return result;
		}

		/// <summary>
		/// Save editing
		/// </summary>
		/// <param name="node"></param>
		/// <param name="control"></param>
		/// <returns></returns>
		public override object AcceptEdit(TreeTableViewNode node, Control control)
		{
			// Stays null for any control other than a TextBox, which skips the lookup and commits
			// null.
			String returnValue = null;
			//Determine current text in editing control
			if (control is TextBox)
			{
				returnValue = ((TextBox) control).Text;
			}
			
			//Check if item exists in current image pool
			if (!String.IsNullOrEmpty(returnValue))
			{
				// A fresh searcher is created per commit, using the context given to Initialize;
				// Initialize must have been called before editing, or default values are used.
				IImagePoolSearcher imagePoolSearcher = APEnvironment.CreateImagePoolSearcher();
				imagePoolSearcher.Initialize(_iSearchingProject, _gdSearchingObject, _bApplicationGuid);
				IImagePoolObject imagePool = imagePoolSearcher.SearchForImagePool(returnValue);
				
				//Check if item exists in a global image pool
				if (imagePool == null)
				{
					// An ID found in no reachable collection is looked up in a global collection;
					// the link flag and collection name returned here are not used.
					IGlobalImagePoolSearcher globalImagePoolSearcher = APEnvironment.CreateGlobalImagePoolSearcher();
					globalImagePoolSearcher.Initialize(_iSearchingProject, _gdSearchingObject, _bApplicationGuid);
					bool bIsLinkedImageItem;
					string stGlobalImagePool;
					IMetaObjectStub globalImagePool = globalImagePoolSearcher.SearchForImagePool(returnValue, out bIsLinkedImageItem, out stGlobalImagePool);
					if (globalImagePool != null)
					{
						IMetaObject mo = null;
						try
						{
							//Check out global image pool
							mo = APEnvironment.ObjectMgr.GetObjectToModify(_iSearchingProject, globalImagePool.ObjectGuid);
						} catch (Exception ex)
						{
							if (ExceptionDuringEditing != null)
								ExceptionDuringEditing(ex);
						}
						
						if (mo != null)
						{
							// SetObject runs in finally so the checked-out object is always handed
							// back, even if adding the item throws; the exception then still
							// propagates out of AcceptEdit.
							try
							{
								//Add new item
								((IGlobalImagePoolObject)mo.Object).AddImagePoolItem(returnValue);
							} finally
							{
								//Save global image pool
								APEnvironment.ObjectMgr.SetObject(mo, true, null);
							}
						}
					}
				}
			}
			
			// The typed text is returned even when no collection holds the ID, so the renderer
			// marks it invalid.
			return returnValue;
		}

		/// <summary>
		/// Initialize
		/// </summary>
		/// <param name="iSearchingProject">project handle</param>
		/// <param name="gdSearchingObject">start object guid</param>
		/// <param name="bApplicationGuid">is start object the application object?</param>
		public void Initialize(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid)
		{
			_iSearchingProject = iSearchingProject;
			_gdSearchingObject = gdSearchingObject;
			_bApplicationGuid = bApplicationGuid;
		}

		#endregion - End - METHODS
		#region - Beginn - VARIABLES

		#region - Beginn - standard variables

		/// <summary>
		/// project handle of image pool searcher
		/// </summary>
		private int _iSearchingProject;

		/// <summary>
		/// guid of image pool searcher
		/// </summary>
		private Guid _gdSearchingObject;

		/// <summary>
		/// is image pool searcher an application image pool searcher?
		/// </summary>
		private Boolean _bApplicationGuid;

		#endregion - End - standard variables

		public event ImagePoolItemTreeTableViewEditorExceptionHandler ExceptionDuringEditing;

		#endregion - End - VARIABLES
	}
}
