/*
 * Caches IFileReference objects in three nested dictionaries keyed by project handle, then owning
 * object guid, then id string. Set fills the cache and creates missing outer levels; TryGet walks
 * the same path and returns null at the first missing level. Entries leave one reference at a time
 * through ReleaseCachedReference, or all together when their project closes, and Release is called
 * with the owning guid before they are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ImagePool
{
    internal class FileReferenceCache
	{
        /// <summary>
        /// Lookups nest in key order, e.g. TryGet("a", 5, g) reads _dict[5][g]["a"].
        /// </summary>
        private readonly LDictionary<int, LDictionary<Guid, LDictionary<string, IFileReference>>> _dict = new LDictionary<int, LDictionary<Guid, LDictionary<string, IFileReference>>>();

        internal FileReferenceCache()
        {
            // Closing a project releases its cached references even if ReleaseCachedReference was
            // never called for them.
            APEnvironment.ObjectMgr.ProjectClosed += ObjectMgr_ProjectClosed;
        }

        private void ObjectMgr_ProjectClosed(object sender, ProjectClosedEventArgs e)
        {
            LDictionary<Guid, LDictionary<string, IFileReference>> dict;
            if ( _dict.TryGetValue(e.ProjectHandle, out dict))
            {
                foreach (var guidAndFileRef in dict)
                {
                    foreach (var pathAndFileRef in guidAndFileRef.Value)
                    {
                        // The middle-level key is passed to Release, the same guid
                        // ReleaseCachedReference passes for that entry.
                        pathAndFileRef.Value.Release(guidAndFileRef.Key);
                    }
                }
                // Removing the project level discards its guid and id levels in one step.
                _dict.Remove(e.ProjectHandle);
            }
        }

        /// <summary>
        /// Try to get a cached reference
        /// </summary>
        /// <param name="stId">Identification of the file reference</param>
        /// <param name="nProjectHandle">Handle of the project owning the reference</param>
        /// <param name="guid">Guid of the object owning the reference</param>
        /// <returns>A file reference of type IFileReference if found, otherwise null</returns>
        internal IFileReference TryGet(string stId, int nProjectHandle, Guid guid)
        {
            LDictionary<Guid, LDictionary<string, IFileReference>> dict;
            LDictionary<string, IFileReference> dictRef;
            IFileReference fr;
            if (_dict.TryGetValue(nProjectHandle, out dict))
            {
                if (dict.TryGetValue(guid, out dictRef))
                {
                    if (dictRef.TryGetValue(stId, out fr))
                    {
                        Debug.Assert(fr != null, "Null IFileReference in TryGet");
                        return fr;
                    }
                }
            }
            return null;
        }

        internal void Set(string stId, int nProjectHandle, Guid guid, IFileReference reference)
        {
            Debug.Assert(reference != null, "Null IFileReference in Set");
            LDictionary<Guid, LDictionary<string, IFileReference>> dict;
            if (!_dict.TryGetValue(nProjectHandle, out dict))
            {
                // The first Set for a project or guid builds the missing inner dictionaries here.
                dict = new LDictionary<Guid, LDictionary<string, IFileReference>>();
                _dict[nProjectHandle] = dict;
            }

            LDictionary<string, IFileReference> dictRef;
            if (!dict.TryGetValue(guid, out dictRef))
            {
                dictRef = new LDictionary<string, IFileReference>();
                dict[guid] = dictRef;
            }

            dictRef.Add(stId, reference);
            }

        internal void ReleaseCachedReference(int nProjectHandle, Guid guid, IFileReference fr)
        {
            List<string> entriesToRemove = new List<string>();

            LDictionary<Guid, LDictionary<string, IFileReference>> dict;
            // The project level comes from the reference itself, and OwningProjectHandle is
            // preferred when the reference implements IFileReference3.
            var projektHandle = fr.ProjectHandle;
            if (fr is IFileReference3)
            {
                projektHandle = ((IFileReference3)fr).OwningProjectHandle;
            }
            LDictionary<string, IFileReference> dictRef;
            if (_dict.TryGetValue(projektHandle, out dict))
            {
                if (dict.TryGetValue(guid, out dictRef))
                {
                    entriesToRemove.Clear();

                    foreach (var pathAndFileRef in dictRef)
                    {
                        // Reference equality, so one object cached under several ids is released
                        // once per id and every such id is removed.
                        if (pathAndFileRef.Value == fr)
                        {
                            entriesToRemove.Add(pathAndFileRef.Key);
                            fr.Release(guid);
                        }
                    }

                    // Keys are removed only after the loop, so dictRef is not changed while it is
                    // being enumerated; emptied guid and project levels stay in place.
                    foreach (string stIdToRemove in entriesToRemove)
                    {
                        dictRef.Remove(stIdToRemove);
                    }
                }
            }
        }
	}
}
