/*
 * Merges one global image pool into an existing one in a target project. Merge saves any open
 * editors on the target, fetches the target for modification, copies the source items into it, and
 * then passes it back to the object manager. Source items are copied one by one, and a target item
 * with the same ID is replaced.
 */
using System;
using System.Diagnostics;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ImagePool;

namespace PELTELOR.ElreVia.ImagePool {

	internal class GlobalImagePoolObjectMerger : IObjectMerger {

		/// <summary>
		/// Merges the source into the target image pool
		/// </summary>
		/// <param name="sourceObject">The source object</param>
		/// <param name="nTargetProjectHandle">The target project</param>
		/// <param name="targetObjectGuid">The existing target image pool</param>
		public void Merge(IObject sourceObject, int nTargetProjectHandle, Guid targetObjectGuid) {
			
			// close and save all corresponding inplace editors
			IEditor[] editors = APEnvironment.Engine.EditorManager.GetEditors(nTargetProjectHandle, targetObjectGuid);
			Debug.Assert(editors != null);
			foreach (IEditor editor in editors) {
                // Saving each open editor first puts its pending changes into the stored object
                // before that object is fetched and merged.
                editor.Save(true);
			}
			
			IMetaObject targetMO = null;
			try {
				targetMO = APEnvironment.ObjectMgr.GetObjectToModify(nTargetProjectHandle, targetObjectGuid);
                Debug.Assert(targetMO != null);
                GlobalImagePoolObject targetImagePool = targetMO.Object as GlobalImagePoolObject;
                Debug.Assert(targetImagePool != null);
                GlobalImagePoolObject sourceImagePool = sourceObject as GlobalImagePoolObject;
                Debug.Assert(sourceImagePool != null);
                
                MergeImagePools(targetImagePool, sourceImagePool);
			} finally {
				// The finally block hands the target back through SetObject even if merging
				// throws, as long as GetObjectToModify returned an object.
				if (targetMO != null) APEnvironment.ObjectMgr.SetObject(targetMO, true);
			}
		}

        private static void MergeImagePools(GlobalImagePoolObject targetImagePool, GlobalImagePoolObject sourceImagePool) {
        
            for (int i = 0; i < sourceImagePool.Count; i++) {
                IImagePoolItem sourceItem = sourceImagePool.GetImagePoolItem(i);
                // Source items with no file or no ID are skipped.
                if (!String.IsNullOrEmpty(sourceItem.FileID) && !String.IsNullOrEmpty(sourceItem.ID)) {
                    int iPosInTargetPool;
                    // A target item with the same ID is removed first, so the source item replaces
                    // it rather than adding a duplicate. For example, if "Logo" is at target
                    // position 2, that item is removed and the source "Logo" is added.
                    if (targetImagePool.ContainsID(sourceItem.ID, out iPosInTargetPool)) {
                        targetImagePool.Remove(targetImagePool.GetImagePoolItem(iPosInTargetPool));
                    }
                    targetImagePool.Add(sourceItem);
                }
            }
        }
    }
}
