/*
 * Archives image pool image files with a project and restores them when the archive is extracted.
 * GetArchiveItemIds builds one ArchiveId string per external image file, and SaveArchiveItem and
 * ExtractArchiveItem later parse that string again. When an absolute image path is redirected
 * during extraction, the remap is recorded in two fields: _modifiedImagePools holds the pool guids
 * and _modifiedImagePoolItems holds the new paths. FinishArchiveItems runs after the items are
 * extracted. It opens the extracted project and uses those fields to rewrite the affected FileIDs,
 * so it must come after every ExtractArchiveItem call of the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Messages;

using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.ProjectArchive;


namespace PELTELOR.ElreVia.ImagePool
{
	[TypeGuid("{E6139DF3-05EF-461d-9AD9-7CFDAC73F1B2}")]
	public class SaveArchiveCategory : IProjectArchiveCategory, IProjectArchiveCategoryStateful
	{
		#region IProjectArchiveCategory Members

		public string Name
		{
			get { return Strings.ArchiveImages_Name; }
		}

		public string Description
		{
			get { return Strings.ArchiveImages_Description; }
		}

		public bool SelectByDefault
		{
			get { return true; }
		}

		/// <summary>
		/// Any failure on one item is recorded as an error message and that item is skipped. The
		/// loop then continues with the remaining items and pools.
		/// </summary>
		public IEnumerable<string> GetArchiveItemIds(int nProjectHandle)
		{
			Guid[] allImagePoolGuid = APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle);
			IFileReferenceManager fileReferenceManager = APEnvironment.Engine.FileReferenceManager;

			List<string> archive = new List<string>();

			foreach (Guid guid in allImagePoolGuid)
			{
				IMetaObjectStub stub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, guid);

				// Only objects whose type implements IImagePoolObject are archived. Objects of any
				// other type in the project are skipped.
				if (!typeof(IImagePoolObject).IsAssignableFrom(stub.ObjectType))
				{
					continue;
				}

				// An image pool with this exact name is left out of the archive.
				if (stub.Name == "__VisualizationStyle")
				{
					continue;
				}

				IImagePoolObject imagePool = (IImagePoolObject)APEnvironment.ObjectMgr.GetObjectToRead(stub.ProjectHandle, stub.ObjectGuid).Object;
				for (int nIndex = 0; nIndex < imagePool.Count; nIndex++)
				{
					IImagePoolItem imageItem = imagePool[nIndex];
					if(string.IsNullOrEmpty(imageItem.FileID))
					{
						continue;
					}

					if (string.IsNullOrEmpty(imageItem.ID))
					{
						continue;
					}

					try
					{
						IFileReference fileRef = fileReferenceManager.GetExternalFile(imageItem.FileID, nProjectHandle, false);
						if (fileRef == null)
						{
							throw new Exception(Strings.ArchiveImages_FileReferenceNotFound);
						}

						// A file that is both embedded and frozen is not archived as a separate
						// item.
						if (fileRef.Embedded && fileRef.Frozen)
						{//extern file embedded & frozen
							continue;
						}

						string stAbsolutePath = fileRef.GetAbsolutePath(true);
						string stRelativePath;
						// For a project-relative file, the relative segment of the FileID is
						// stored in place of the absolute path. An empty relative path drops the
						// item.
						bool isProjectRelativePath = IsProjectRelativePath(imageItem.FileID, stAbsolutePath, out stRelativePath);
						if (isProjectRelativePath)
						{
							stAbsolutePath = stRelativePath;
							if (string.IsNullOrEmpty(stAbsolutePath))
							{
								continue;
							}
						}

						if (fileRef.Embedded && stAbsolutePath == null)
						{//extern file embedded
							continue;
						}

						ArchiveId id = new ArchiveId(stub.ObjectGuid, fileRef.FileId, imageItem.ID, stAbsolutePath, isProjectRelativePath);
						archive.Add(id.ArchiveIdString);

						// In debug builds, the id is parsed back to check that the string
						// round-trips every field that FillId encodes.
						ArchiveId checkId = new ArchiveId(id.ArchiveIdString);
						System.Diagnostics.Debug.Assert(id.ObjectGuid == checkId.ObjectGuid);
						System.Diagnostics.Debug.Assert(id.ArchiveIdString == checkId.ArchiveIdString);
						System.Diagnostics.Debug.Assert(id.FileId == checkId.FileId);
						System.Diagnostics.Debug.Assert(id.Path == checkId.Path);
						System.Diagnostics.Debug.Assert(id.ProjectRelative == checkId.ProjectRelative);
					}
					catch (Exception ex)
					{
						string stMsg = string.Format(Strings.ArchiveImages_AddingFaild, imageItem.ID, ex.Message);
						APEnvironment.MessageStorage.AddMessage(SaveArchiveMessageCategory.Singleton,
							new SaveArchiveMessage(nProjectHandle, stub.ObjectGuid, stMsg, Severity.Error));
					}
				}
				
			}

			return archive;
		}

		/// <summary>
		/// Returns true only when two things hold: the second '|' segment of stFileId is not
		/// rooted, and stPath lies under the primary project's folder. The out value is only
		/// meaningful when true is returned. For example, a FileID with segments ["x",
		/// "images\a.png"] and a path under the project folder yields true with "images\a.png". A
		/// FileID with a single segment yields false.
		/// </summary>
		private bool IsProjectRelativePath(string stFileId, string stPath, out string stRelativePath)
		{
			stRelativePath = null;

			string[] file = stFileId.Split('|');
			if (file.Length < 2)
			{
				return false;
			}

			if (Path.IsPathRooted(file[1]))
			{
				return false;
			}
			else
			{
				stRelativePath = file[1];
			}

			// Ends in a separator, so its URI is the base of the files in the folder, not of those beside it.
			string projectDirPath = Path.GetDirectoryName(APEnvironment.Engine.Projects.PrimaryProject.Path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string absoluteDirPath = Path.GetDirectoryName(stPath);

			Uri fileUri;
			// A path that cannot form an absolute URI is treated as not project-relative.
			if (!Uri.TryCreate(stPath, UriKind.Absolute, out fileUri))
			{
				return false;
			}
			Uri projectDirUri;
			if (!Uri.TryCreate(projectDirPath, UriKind.Absolute, out projectDirUri))
			{
				return false;
			}

			return projectDirUri.IsBaseOf(fileUri);
		}

		public string GetArchiveItemDisplayName(string stArchiveItemId)
		{
			ArchiveId id = new ArchiveId(stArchiveItemId);

			return string.Format("{0}, {1}", id.ImageId, id.Path);
		}

		/// <summary>
		/// The file is resolved again from the FileId stored in the archive id, and its bytes are
		/// copied into the archive stream. Errors are reported to message storage instead of being
		/// thrown, and the file stream is closed in every case.
		/// </summary>
		public void SaveArchiveItem(int nProjectHandle, string stArchiveItemId, System.IO.Stream stream)
		{
			ArchiveId id = new ArchiveId(stArchiveItemId);

			AuthFileStream afs = null;
			try
			{
				// This runs before the file reference resolves its absolute path.
				OptionHelper.InitUserGlobalVisuImageFilePath();

				IFileReference fileRef = APEnvironment.Engine.FileReferenceManager.GetExternalFile(id.FileId, nProjectHandle, false);
				string stFilePath = fileRef.GetAbsolutePath(true);
				// Copying is skipped only when the path is empty and the file is also embedded.
				if (!string.IsNullOrEmpty(stFilePath) || !fileRef.Embedded)
				{
					afs = AuthFile.OpenRead(stFilePath);
					ImagePoolUtilities.CopyStream(afs, stream);
				}
			}
			catch (Exception ex)
			{
				string stMsg = string.Format(Strings.ArchiveImages_SavingFailed, id.ImageId, ex.Message);
				APEnvironment.MessageStorage.AddMessage(SaveArchiveMessageCategory.Singleton,
					new SaveArchiveMessage(nProjectHandle, id.ObjectGuid, stMsg, Severity.Error));
			}
			finally
			{
				if (afs != null)
				{
					afs.Close();
				}
			}
		}

		/// <summary>
		/// Returns false only when the user cancels. Every other outcome returns true, including a
		/// skipped file and an empty project-relative path, in both cases without writing anything.
		/// Exceptions from path checks or file writes propagate to the caller, but the stream is
		/// still closed.
		/// </summary>
		public bool ExtractArchiveItem(string stProjectFilePath, string stArchiveItemId, System.IO.Stream stream, IExtractProjectArchiveNotifyHandler notifyHandler)
		{
			ArchiveId id = new ArchiveId(stArchiveItemId);

			AuthFileStream afs = null;
			try
			{
				string stPath = id.Path;
				if(id.ProjectRelative)
				{
					if (string.IsNullOrEmpty(stPath))
					{
						return true;
					}

					string stProjectDir = Path.GetDirectoryName(stProjectFilePath);
					stPath = Path.Combine(stProjectDir, stPath);
					// GetFullPath resolves ".." segments, so a relative path such as "..\x.png"
					// that escapes the project folder is caught here.
					if (!IsInsideFolder(stProjectDir, stPath))
					{
						throw new InvalidOperationException(string.Format("The image path '{0}' lies outside the project folder.", id.Path));
					}
				}
				else
				{
					// Created on first use with case-insensitive keys, so lookups in
					// ModifyImagePoolPaths ignore case.
					if (_modifiedImagePoolItems == null)
					{
						_modifiedImagePoolItems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					}

					IExtractProjectArchiveNotifyHandler3 notifyHandle3 = notifyHandler as IExtractProjectArchiveNotifyHandler3;
					if (!(notifyHandler is IExtractProjectArchiveNotifyHandler3))
					{
						throw new InvalidOperationException(Strings.Err_NotifyHandlerIsNotNotifyHandler3);
					}

					PromptOverwriteResult eRes = notifyHandle3.PromptAbsolutePath(id.Path);
					switch (eRes)
					{
						case PromptOverwriteResult.RelativePath:
							// For example, an archived path "C:\pics\logo.png" becomes
							// "images\logo.png" under the folder of the extracted project file.
							string stRelativePath = Path.Combine(IMAGE_SUB_FOLDER, Path.GetFileName(stPath));
							stPath = Path.Combine(Path.GetDirectoryName(stProjectFilePath), stRelativePath);
							// The key uses the FileID's second segment, which ModifyImagePoolPaths
							// matches; the archived path differs from it for a relative path outside
							// the project. Dictionary.Add throws on a repeated pool/image/path key.
							_modifiedImagePoolItems.Add(BuildImagePoolItemKey(id.ObjectGuid, id.ImageId, id.FileId.Substring(id.FileId.IndexOf('|') + 1)), stRelativePath);
							_modifiedImagePools.Add(id.ObjectGuid);
							break;
						case PromptOverwriteResult.AbsolutePath:
							stPath = id.Path;
							break;
						case PromptOverwriteResult.Cancel:
							return false;
						// Any other result leaves stPath as the archived absolute path.
						default:
							break;
					}
				}

				if(AuthFile.Exists(stPath))
				{
					// Results other than Overwrite, Skip or Cancel fall through, and the existing
					// file is replaced.
					PromptOverwriteResult eOverwrite = notifyHandler.PromptOverwrite(stPath, null);
					switch (eOverwrite)
					{
						case PromptOverwriteResult.Overwrite:
							break;
						case PromptOverwriteResult.Skip:
							return true;
						case PromptOverwriteResult.Cancel:
							return false;
					}
				}

				try
				{
					if (!Directory.Exists( Path.GetDirectoryName(stPath)))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(stPath));
					}
				}
				catch (Exception)
				{
					// If the target folder cannot be created, the file is written directly into
					// the project file's folder under its own name.
					stPath = Path.Combine(Path.GetDirectoryName(stProjectFilePath), Path.GetFileName(stPath));
				}
				
				// FileMode.Create truncates any existing file before the archived bytes are copied
				// in.
				afs = new AuthFileStream(stPath, FileMode.Create, FileAccess.Write);
				ImagePoolUtilities.CopyStream(stream, afs);
			}
			finally
			{
				if (afs != null)
				{
					afs.Close();
				}
			}
			return true;
		}

		/// <summary>
		/// The trailing separator is appended so that a sibling folder sharing the prefix does not
		/// match. For example, the folder "C:\a\proj" becomes "C:\a\proj\", which is not a prefix
		/// of "C:\a\proj2\x.png".
		/// </summary>
		private static bool IsInsideFolder(string stFolder, string stPath)
		{
			string stFullFolder = Path.GetFullPath(string.IsNullOrEmpty(stFolder) ? "." : stFolder);
			stFullFolder = stFullFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string stFullPath = Path.GetFullPath(stPath);
			return stFullPath.StartsWith(stFullFolder, StringComparison.OrdinalIgnoreCase);
		}

		private void EditImagePoolPaths(string stProjectFilePath, string[] stArchiveItemIds)
		{
			// When there are no archive items, the project is never opened or saved.
			if (stArchiveItemIds.Length == 0)
			{
				return;
			}

			IProject projectTmp = null;
			try
			{
				// The extracted project is opened as primary so its image pools can be modified.
				// It is saved after every remap and closed in the finally block even on failure.
				projectTmp = APEnvironment.Engine.Projects.OpenProject(stProjectFilePath, ProjectAttributes.Primary);
				int nProjectHandle = projectTmp.Handle;

				Guid[] allImagePoolGuid = APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle);
				foreach (Guid guid in allImagePoolGuid)
				{
					IMetaObjectStub stub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, guid);

					if (!typeof(IImagePoolObject).IsAssignableFrom(stub.ObjectType))
					{
						continue;
					}

					// Only pools recorded in _modifiedImagePools pass this check. A guid is added
					// there only together with an entry in _modifiedImagePoolItems, so the
					// dictionary exists whenever ModifyImagePoolPaths runs.
					if (!IsImagePoolModificationNecessary(stub))
					{
						continue;
					}

					ModifyImagePoolPaths(nProjectHandle, guid);
				}

				projectTmp.Save();
			}
			catch (Exception ex)
			{
				// The original exception is kept as the inner exception, and its message is
				// wrapped between the general text and the hint.
				throw new Exception(Strings.ExtractArchiveExceptionOcurred + "\n\n" + ex.Message + "\n\n" + Strings.ExtractArchiveExceptionHint, ex);
			}
			finally
			{
				if (projectTmp != null)
				{
					projectTmp.Close();
				}
			}
		}

		/// <summary>
		/// Only FileIDs with exactly two '|' segments are rewritten. The first segment is kept and
		/// the second is replaced with the recorded relative path. For example,
		/// "A|C:\pics\logo.png" with a matching key becomes "A|images\logo.png".
		/// </summary>
		private void ModifyImagePoolPaths(int iProjectHandle, Guid gd)
		{
			IMetaObject metaImagePool = APEnvironment.ObjectMgr.GetObjectToModify(iProjectHandle, gd);
			IImagePoolObject imagePool = (IImagePoolObject)metaImagePool.Object;

			for (int nIndex = 0; nIndex < imagePool.Count; nIndex++)
			{
				IImagePoolItem imageItem = imagePool[nIndex];

				string[] fileIDTmp = imageItem.FileID.Split('|');
				string stNewPath;
				if (fileIDTmp.Length == 2 && _modifiedImagePoolItems.TryGetValue(BuildImagePoolItemKey(imagePool.MetaObject.ObjectGuid, imageItem.ID, fileIDTmp[1]) , out stNewPath))
				{
					imageItem.FileID = fileIDTmp[0] + "|" + stNewPath;
				}
			}
			// Writes the modified pool back through the object manager.
			APEnvironment.ObjectMgr.SetObject(metaImagePool, true);
		}


		private bool IsImagePoolModificationNecessary(IMetaObjectStub mosImagePool)
		{
			IImagePoolObject imagePool = (IImagePoolObject)APEnvironment.ObjectMgr.GetObjectToRead(mosImagePool.ProjectHandle, mosImagePool.ObjectGuid).Object;

			if(_modifiedImagePools.Contains(imagePool.MetaObject.ObjectGuid))
			{
				return true;
			}
	
			return false;
		}

		/// <summary>
		/// The parts are concatenated without a separator. ExtractArchiveItem and
		/// ModifyImagePoolPaths both build keys through this method, so their keys match for the
		/// same pool, image and path.
		/// </summary>
		private string BuildImagePoolItemKey(Guid imagePoolGuid, string stImageID, string stFilePath)
		{
			return imagePoolGuid.ToString() + stImageID + stFilePath;
		}


		/// <summary>
		/// Called once the archive items have been extracted. It applies the path remaps recorded
		/// by ExtractArchiveItem to the project at stProjectFilePath.
		/// </summary>
		public void FinishArchiveItems(string stProjectFilePath, string[] stArchiveItemIds)
		{
			EditImagePoolPaths(stProjectFilePath, stArchiveItemIds);
		}


		/// <summary>
		/// Guids of image pools that have at least one item redirected to the images subfolder
		/// during extraction.
		/// </summary>
		private HashSet<Guid> _modifiedImagePools = new HashSet<Guid>();

		#endregion

		/// <summary>
		/// Maps a pool/image/original-path key to the new project-relative path. It stays null
		/// until an absolute path is first extracted.
		/// </summary>
		private Dictionary<string, string> _modifiedImagePoolItems;
		/// <summary>
		/// The subfolder, next to the extracted project file, that redirected absolute images are
		/// written into.
		/// </summary>
		private const string IMAGE_SUB_FOLDER = "images";
	}
}
