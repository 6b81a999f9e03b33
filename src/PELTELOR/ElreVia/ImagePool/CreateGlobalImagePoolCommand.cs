/*
 * Adds a global image pool object at the top level of the primary project, either from the UI or
 * from a batch command. The command is shown only when the visual editor check passes and pool
 * objects are available, and it is enabled only while a primary project exists. ExecuteBatch first
 * checks its arguments and requires an interactive frame. It then scans the project's top-level
 * objects and stops if one already implements IGlobalImagePoolObject. Otherwise it creates the
 * pool through the component manager and adds it at the project root, and it reports any failure
 * through the message service instead of throwing.
 */
using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.OnlineHelp;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ImagePool
{
	[AssociatedOnlineHelpTopic("core.ImagePool.ImagePool.chm::/create_globalimagepool.htm")]
	[TypeGuid("{816C3E20-CF8E-4a94-A248-BB7A128CB3FC}")]
	public class CreateGlobalImagePoolCommand : IStandardCommand
	{
		public string[] CreateBatchArguments()
		{
			return new string[0];
		}

		public string ToolTipText
		{
			get { return this.Name; }
		}

		public bool IsVisible(bool bContextMenu)
		{
			return ImagePoolCommandHelper.IsVisualEditorCommandVisible(bContextMenu) && !ImagePoolUtilities.NoPoolObjects;
		}

		public System.Drawing.Icon LargeIcon
		{
			get { return SmallIcon; }
		}

		public string Description
		{
			get
			{
				return Strings.VisualCreateGlobalImagePool_Description;
			}
		}

		public string Name
		{
			get
			{
				return Strings.VisualCreateGlobalImagePool_Name;
			}
		}

		public bool Enabled
		{
			get
			{
				return (APEnvironment.Engine.Projects.PrimaryProject != null);
			}
		}

		public void ExecuteBatch(string[] arguments)
		{
			if (arguments == null)
				throw new ArgumentNullException("arguments");
			if (arguments.Length > 0)
				throw new BatchTooManyArgumentsException(BatchCommand, arguments.Length, 0);
			// A null frame means there is no interactive UI, so the command refuses to run rather
			// than creating the pool without one.
			if (APEnvironment.Engine.Frame == null) // Batch mode and not running in the context of a component frame.
				throw new BatchInteractiveException(BatchCommand);

			// Returns without a message, matching IsVisible, which hides the command in the same
			// case.
			if (ImagePoolUtilities.NoPoolObjects)
				return;

			// -1 marks a missing primary project; the assert fires only in debug builds, so
			// release builds go on with -1.
			int hProj = APEnvironment.Engine.Projects.PrimaryProject != null ? APEnvironment.Engine.Projects.PrimaryProject.Handle : -1;
			System.Diagnostics.Debug.Assert(hProj >= 0);
			Guid[] guidObjects = APEnvironment.ObjectMgr.GetAllObjects(hProj);
			if (guidObjects != null)
			{
				foreach (Guid guidObj in guidObjects)
				{
					IMetaObjectStub objStub = APEnvironment.ObjectMgr.GetMetaObjectStub(hProj, guidObj);
					// Only top-level objects count, so a pool nested under another object does not
					// stop a new one being created.
					if (objStub.ParentObjectGuid == Guid.Empty)
					{
						if (ReflectionHelper.CheckImplementsInterface(objStub.ObjectType, typeof(IGlobalImagePoolObject).FullName))
						{
							return;
						}
					}
				}
			}

			IGlobalImagePoolObject imagePool;
			try
			{
				// The catch covers the creation, the cast and AddObject, so any failure among them
				// becomes one error message and nothing is rethrown.
				imagePool 
					= (IGlobalImagePoolObject)ComponentManager.Singleton.CreateInstance(GUID_GLOBALIMAGEPOOLOBJECTTYPE);
				// Guid.Empty as the parent places the pool at the project root, the level the scan
				// above checks.
				APEnvironment.ObjectMgr.AddObject(hProj, Guid.Empty, GUID_GLOBALIMAGEPOOLOBJECT, imagePool, "GlobalImagePool", -1);
			}
			catch
			{
				string message = Strings.GlobalImagePoolNotAvailable;
				APEnvironment.MessageService.Error(message, "ImagePool_CreateGlobalImagePoolCommand_Failed");
			}
		}

		public void AddedToUI()
		{
		}

		public System.Drawing.Icon SmallIcon
		{
			get
			{
				return APEnvironment.Engine.ResourceManager.GetIcon(
					GetType(),
					"PELTELOR.ElreVia.ImagePool.Resources.GlobalImagePoolSmall.ico");
			}
		}

		public void RemovedFromUI()
		{
		}

		public Guid Category
		{
			get { return ImagePoolCommandCategory.Guid; }
		}

		public string[] BatchCommand
		{
			get
			{
				return BATCH_COMMAND;
			}
		}

		public CreateGlobalImagePoolCommand()
		{
		}

		private static readonly Guid GUID_GLOBALIMAGEPOOLOBJECT = new Guid("{FC78C95F-A5AE-4a77-AECD-C933E8F27592}");
		private static readonly Guid GUID_GLOBALIMAGEPOOLOBJECTTYPE = new Guid("{795B536D-9CEC-4fc3-A972-50E1E08D20E8}");
		/// <summary>
		/// These two words form the batch command path, and CreateBatchArguments supplies no
		/// arguments to go with them.
		/// </summary>
		private static readonly string[] BATCH_COMMAND = new[]
		                                                 	{
		                                                 		"imagepool",
		                                                 		"createglobalimagepool"
		                                                 	};
	}
}
