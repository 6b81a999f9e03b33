/*
 * Keeps per-project lookups of image pools so that repeated queries don't scan every object of a
 * project again. Each getter fills its dictionary on the first request for a handle by walking all
 * objects of that project, then serves the cached result. Object-manager and project events drop
 * cached entries so the next request rescans. The events are wired only in
 * OnAllSystemInstancesAvailable, so until that runs, cached entries are never invalidated.
 */
using System;
using PELTELOR.ElreVia.Core.Components;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.ImagePool
{
	[TypeGuid("{09A11505-143D-45a9-97F8-ABACFB7D2D94}")]
	[SystemInterfaceAttribute("PELTELOR.ElreVia.ImagePool.ImagePoolCache")]
	internal class ImagePoolCache : ISystemInstanceRequiresInitialization
	{
		#region members
		/// <summary>
		/// Set only by the constructor, and a second construction throws, so Singleton returns the
		/// first instance created, or null before any exists.
		/// </summary>
		private static ImagePoolCache s_Singleton;
		/// <summary>
		/// Maps a project handle to its top-level, non-global image pools; an empty list is cached
		/// too when the project has none or does not exist.
		/// </summary>
		private Dictionary<int, List<IMetaObjectStub>> _dictProjectHandle2ImagePools = new Dictionary<int, List<IMetaObjectStub>>();
		/// <summary>
		/// Maps a project handle to its global pool; it may hold null when the scan found none, and
		/// that null stays cached until the handle is invalidated.
		/// </summary>
		private Dictionary<int, IMetaObjectStub> _dictProjectHandle2GlobalImagePool = new Dictionary<int, IMetaObjectStub>();
		#endregion

		#region privates
		#region constructor
		public ImagePoolCache()
		{
			if(s_Singleton != null)
				throw new InvalidOperationException("Only one instance of FramesPaintCache allowed");
			s_Singleton = this;
		}
		#endregion

		#region ISystemInstnaceRequiresInitialization
		public void OnAllSystemInstancesAvailable()
		{
			APEnvironment.ObjectMgr.ProjectClosed += OnProjectClosed;
			APEnvironment.ObjectMgr.ObjectRemoved += OnObjectRemoved;
			APEnvironment.ObjectMgr.ObjectAdded += OnObjectAdded;
			// A primary project switch clears the entries for every handle, not just those of the
			// old project.
			APEnvironment.Engine.Projects.BeforePrimaryProjectSwitched += OnBeforePrimaryProjectSwitched;
		}
		#endregion
		#endregion

		#region properties
		static public ImagePoolCache Singleton
		{
			get { return s_Singleton; }
		}
		#endregion

		#region publics

		#region methods

		/// <summary>
		/// Returns all ImagePools that are directly in the project (not below).
		/// </summary>
		/// <param name="nProjectHandle">The project handle.</param>
		public ICollection<IMetaObjectStub> GetPoolImagePools(int nProjectHandle)
		{
			List<IMetaObjectStub> colImagePools;
			if(!_dictProjectHandle2ImagePools.TryGetValue(nProjectHandle, out colImagePools))
			{
				colImagePools = FindPoolImagePools(nProjectHandle);
				_dictProjectHandle2ImagePools.Add(nProjectHandle, colImagePools);
			}
			// Returns the cached list object itself, so repeated calls for the same handle get the
			// same instance until an event invalidates it.
			return colImagePools;
		}

		/// <summary>
		/// Return the globally available ImagePool of the project
		/// </summary>
		/// <param name="nProjectHandle">The project handle.</param>
		public IMetaObjectStub GetGlobalImagePool(int nProjectHandle)
		{
			IMetaObjectStub imagePool;
			if(!_dictProjectHandle2GlobalImagePool.TryGetValue(nProjectHandle, out imagePool))
			{
				// If project 3 has no global pool, null is stored here and later calls return null
				// without rescanning until an object is added to or removed from project 3.
				imagePool = FindGlobalImagePool(nProjectHandle);
				_dictProjectHandle2GlobalImagePool.Add(nProjectHandle, imagePool);
			}
			return imagePool;
		}
		#endregion

		#region privates
		private List<IMetaObjectStub> FindPoolImagePools(int nProjectHandle)
		{
			List<IMetaObjectStub> colImagePools = new List<IMetaObjectStub>();
			if(APEnvironment.ObjectMgr.ExistsProject(nProjectHandle))
			{
				Guid[] ids = APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle);
				foreach(Guid id in ids)
				{
					IMetaObjectStub metaObject = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, id);
					// Only parentless objects count, so pools nested below other objects are
					// ignored; global pools are excluded here because GetGlobalImagePool reports
					// them separately.
					if((metaObject.ParentObjectGuid == Guid.Empty)
						&& typeof(IImagePoolObject).IsAssignableFrom(metaObject.ObjectType)
						&& !typeof(IGlobalImagePoolObject).IsAssignableFrom(metaObject.ObjectType))
					{
						colImagePools.Add(metaObject);
					}
				}
			}
			return colImagePools;
		}

		private IMetaObjectStub FindGlobalImagePool(int nProjectHandle)
		{
			if(APEnvironment.ObjectMgr.ExistsProject(nProjectHandle))
			{
				Guid[] ids = APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle);
				if(ids != null)
				{
					foreach(Guid id in ids)
					{
						IMetaObjectStub metaObject = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, id);
						if((metaObject.ParentObjectGuid == Guid.Empty)
							&& typeof(IGlobalImagePoolObject).IsAssignableFrom(metaObject.ObjectType))
						{
							// Returns the first top-level match in GetAllObjects order; any
							// further global pools are not reported.
							return metaObject;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Removing an absent key does nothing, so this is harmless for handles that were never
		/// queried.
		/// </summary>
		private void InvalidateProjectHandle(int nProjectHandle)
		{
			_dictProjectHandle2ImagePools.Remove(nProjectHandle);
			_dictProjectHandle2GlobalImagePool.Remove(nProjectHandle);
		}

		private void OnObjectAdded(object sender, ObjectEventArgs e)
		{
			InvalidateProjectHandle(e.ProjectHandle);
		}

		private void OnObjectRemoved(object sender, ObjectRemovedEventArgs e)
		{
			// The handle is taken from the removed object's stub, not from the event args
			// themselves.
			InvalidateProjectHandle(e.MetaObject.ProjectHandle);
		}

		private void OnBeforePrimaryProjectSwitched(IProject oldProject, IProject newProject)
		{
			_dictProjectHandle2ImagePools.Clear();
			_dictProjectHandle2GlobalImagePool.Clear();
		}

		private void OnProjectClosed(object sender, ProjectClosedEventArgs e)
		{
			InvalidateProjectHandle(e.ProjectHandle);
		}
		#endregion
		#endregion
	}
}
