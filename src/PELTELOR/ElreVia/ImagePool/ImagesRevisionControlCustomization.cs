/*
 * Asks revision control to also select or deselect the image pool and embedded file objects that
 * belong with the nodes a user or other hooks chose. When an embedded file object changes, the
 * image pool that lists its name is needed, along with other embedded files judged against that
 * pool. When an image pool changes, the embedded files it lists are needed. VerifySelection picks
 * the passes for the action and sets _includeUnmodified, then HandleChangeSet sends each relevant
 * changed node into one of two recursive depth-first walks of the whole project tree. The
 * embedded-file walk shares state through _ImagePool and _ListPossibleImageNodes, which are reset
 * before each walk.
 */
namespace PELTELOR.ElreVia.ImagePool
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;

  using PELTELOR.ElreVia.Core.Components;
  using PELTELOR.ElreVia.Core.External;
  using PELTELOR.ElreVia.RevisionControlHooks;

  [TypeGuid("{29DA05D8-81EC-4130-B81B-B8E75EE4B913}")]
  public class ImagesRevisionControlCustomization : IRcsSelectionVerificationHook
  {
    /// <summary>
    /// Pairs a node that must also be selected or deselected with the changed node that caused it,
    /// so both can be passed to the request calls on the verification args.
    /// </summary>
    private class RequiredChange
    {
      #region Members...

      private IRcsVirtualProjectNode _necessaryNode;

      private IRcsVirtualProjectNode _causingNode;

      #endregion Members…

      #region Cto.

      /// <summary>
      /// The asserts only run in debug builds, so a release build stores null arguments unchecked.
      /// </summary>
      internal RequiredChange(IRcsVirtualProjectNode necessaryNode, IRcsVirtualProjectNode causingNode)
      {
        Debug.Assert(necessaryNode != null, "necessaryNode != null");
        Debug.Assert(causingNode != null, "causingNode != null");

        _necessaryNode = necessaryNode;
        _causingNode = causingNode;
      }

      #endregion Cto.

      #region Properties

      internal IRcsVirtualProjectNode NecessaryNode
      {
        get { return _necessaryNode; }
      }

      internal IRcsVirtualProjectNode CausingNode
      {
        get { return _causingNode; }
      }

      #endregion Properties
    }

    #region Members...
    /// <summary>
    /// The pool found to match the causing file during the current embedded-file walk; while it is
    /// null, embedded files met in the tree are buffered instead of checked.
    /// </summary>
    private ImagePoolObject _ImagePool;
    /// <summary>
    /// Embedded file nodes met before a matching pool; created on first use and cleared once
    /// checked against that pool.
    /// </summary>
    private List<IRcsVirtualObjectDataNode> _ListPossibleImageNodes;
    /// <summary>
    /// When true, IsRelevantObjectNode also accepts unmodified object nodes; each action branch
    /// sets it before walking.
    /// </summary>
    private bool _includeUnmodified;

    #endregion Members…

    #region Interface implementation.

    public void VerifySelection(IRcsSelectionVerificationArgs args)
    {
      // The fields carry state through the recursive walk for one changed embedded file; they are
      // reset before each such walk and before every verification.
      _ImagePool = null;
      _ListPossibleImageNodes = null;
      // Commit and update run a selection pass and a deselection pass, and only changed nodes
      // count.
      if (args.Action == RcsSelectionVerificationAction.VerifyCommit || args.Action == RcsSelectionVerificationAction.VerifyUpdate)
      {
        _includeUnmodified = false;
        // Selections
        var changeSet = args.UserWantsToSelect.Concat(args.HooksWantToSelect);
        foreach (var requiredChange in HandleChangeSet(args, changeSet))
        {
          args.RequestSelection(requiredChange.NecessaryNode, requiredChange.CausingNode, Strings.ImagesSelectionVerificationHook);
        }

        // Cleared between the passes so pool state from the selection walks does not carry into
        // the deselection walks.
        _ImagePool = null;
        _ListPossibleImageNodes = null;

        // De-Selections
        var changeSet2 = args.UserWantsToDeSelect.Concat(args.HooksWantToDeSelect);
        foreach (var requiredChange in HandleChangeSet(args, changeSet2))
        {
          args.RequestDeSelection(requiredChange.NecessaryNode, requiredChange.CausingNode, Strings.ImagesSelectionVerificationHook);
        }
      }
      else if (args.Action == RcsSelectionVerificationAction.VerifyMerge)
      {
        // Merge counts unmodified nodes too, so pools and files that did not change themselves can
        // still be found by the walks.
        _includeUnmodified = true;
        // Selections
        var mergeArgs = (IRcsSelectionVerificationArgsWithUrlAndRevision)args;
        var changeSet = args.UserWantsToSelect.Concat(args.HooksWantToSelect);
        foreach (var requiredChange in HandleChangeSet(args, changeSet))
        {
          // A necessary node with no base revision, such as one with an empty BaseRevisionID,
          // takes the causing node's base revision for the request.
          string baseRevisionID = requiredChange.NecessaryNode.BaseRevisionID;
          if (string.IsNullOrEmpty(baseRevisionID))
            baseRevisionID = requiredChange.CausingNode.BaseRevisionID;
          mergeArgs.RequestSelection(requiredChange.NecessaryNode, requiredChange.CausingNode, Strings.ImagesSelectionVerificationHook, requiredChange.NecessaryNode.Url, baseRevisionID);
        }

      }
      else if (args.Action == RcsSelectionVerificationAction.VerifyUpdateFailed)
      {
        // A failed update also counts unmodified nodes but only runs the selection pass.
        _includeUnmodified = true;
        // Selections
        var changeSet = args.UserWantsToSelect.Concat(args.HooksWantToSelect);
        foreach (var requiredChange in HandleChangeSet(args, changeSet))
        {
          args.RequestSelection(requiredChange.NecessaryNode, requiredChange.CausingNode, Strings.ImagesSelectionVerificationHook);
        }
      }
    }
    #endregion Interface implementation.

    /// <summary>
    /// Collects all the necessary changes.
    /// </summary>
    /// <param name="args">The verification arguments.</param>
    /// <param name="changeSet">The selection.</param>
    private IEnumerable<RequiredChange> HandleChangeSet(IRcsSelectionVerificationArgs args, IEnumerable<IRcsVirtualProjectNode> changeSet)
    {
      Debug.Assert(args != null, "args != null");
      Debug.Assert(changeSet != null, "changeSet != null");

      // AddRange enumerates each lazy walk at once, so the reset before each embedded-file walk
      // keeps the shared fields separate for every causing node.
      var necessaryChanges = new List<RequiredChange>();

      foreach (var changeSetNode in changeSet)
      {
        if (IsRelevantObjectNode(changeSetNode))
        {
          var changeNodeData = changeSetNode as IRcsVirtualObjectDataNode ?? changeSetNode.PartialObjectDataNode;
          if (changeNodeData != null)
          {
            // The current type wins, and the base type is used when the current one is null.
            Type changedObjectType = changeNodeData.ObjectType ?? changeNodeData.BaseObjectType;
            if (changedObjectType != null)
            {
              // The type check is followed by a check on the actual object, which also falls back
              // from the current object to the base object.
              if (typeof(IEmbeddedFileObject).IsAssignableFrom(changedObjectType))
              {
                var obj = (changeNodeData.Object ?? changeNodeData.BaseObject);
                if (obj is IEmbeddedFileObject)
                {
                  _ImagePool = null;
                  _ListPossibleImageNodes = null;
                  // Every walk starts at the project root, so each changed node is compared
                  // against the whole tree.
                  necessaryChanges.AddRange(CollectNecessaryImagePoolObjectAndPossibleOtherImages(changeSetNode, args.VirtualProject.RootNode));
                }
              }
              else if (typeof(IImagePoolObject).IsAssignableFrom(changedObjectType))
              {
                necessaryChanges.AddRange(CollectNecessaryImageObjects(changeSetNode, args.VirtualProject.RootNode));
              }
              else
              {
                // Nothing to do.
              }
            }
          }
        }
      }
      return necessaryChanges;
    }

    /// <summary>
    /// Collects necessary image object changes for changed image pools.
    /// </summary>
    /// <param name="CausingImagePoolNode">Node of the changed image pool</param>
    /// <param name="rootnodeToCheck">The node to check, including its children.</param>
    private IEnumerable<RequiredChange> CollectNecessaryImageObjects(IRcsVirtualProjectNode CausingImagePoolNode, IRcsVirtualProjectNode rootnodeToCheck)
    {
      Debug.Assert(rootnodeToCheck != null, "node != null");

      if (IsRelevantObjectNode(rootnodeToCheck))
      {
        var objectData = rootnodeToCheck as IRcsVirtualObjectDataNode ?? rootnodeToCheck.PartialObjectDataNode;
        // yield break ends the whole iterator, so a relevant node with no data node also stops the
        // walk of its children.
        if (objectData == null)
        { yield break; }
        Type objType = objectData.ObjectType ?? objectData.BaseObjectType;
        if ((objType != null) && (typeof(IEmbeddedFileObject).IsAssignableFrom(objType)))
        {
          var obj = (objectData.Object ?? objectData.BaseObject);
          if (!(obj is IEmbeddedFileObject))
          {
            yield break;
          }

          // The causing pool is read again for each embedded file node visited.
          var causingObjectData = CausingImagePoolNode as IRcsVirtualObjectDataNode ?? CausingImagePoolNode.PartialObjectDataNode;
          var causeObj = (causingObjectData.Object ?? causingObjectData.BaseObject);
          var causingPool = causeObj as ImagePoolObject;
          if (causingPool == null)
          {
            yield break;
          }

          int id;
          // The two branches together mean a deleted embedded file is always required, and a
          // non-deleted one only when the pool lists its name. For example, a deleted node named
          // "old" that the pool does not list takes the first branch, and a deleted node named
          // "logo" that it does list takes the second.
          if ((rootnodeToCheck.IsDeleted) && (!causingPool.ContainsFileID(objectData.Name, out id)))
          {
            yield return new RequiredChange(objectData, CausingImagePoolNode);
          }
          else
          {
            if (causingPool.ContainsFileID(objectData.Name, out id))
            {
              yield return new RequiredChange(objectData, CausingImagePoolNode);
            }
          }
        }
      }

      // Each child gets its own nested iterator, so results come out in depth-first order.
      foreach (var child in rootnodeToCheck.ChildNodes)
      {
        foreach (var yieldValue in CollectNecessaryImageObjects(CausingImagePoolNode, child))
        {
          yield return yieldValue;
        }
      }
    }

    /// <summary>
    /// Collects necessary image pool object changes for changed embedded file objects.
    /// </summary>
    /// <param name="causingEmbeddedFileNode">Node of the changed embedded file object</param>
    /// <param name="rootnodeToCheck">The node to check, including its children.</param>
    private IEnumerable<RequiredChange> CollectNecessaryImagePoolObjectAndPossibleOtherImages(IRcsVirtualProjectNode causingEmbeddedFileNode, IRcsVirtualProjectNode rootnodeToCheck)
    {
      Debug.Assert(rootnodeToCheck != null, "node != null");

      if (IsRelevantObjectNode(rootnodeToCheck))
      {
        var potentialNode = rootnodeToCheck as IRcsVirtualObjectDataNode ?? rootnodeToCheck.PartialObjectDataNode;
        if (potentialNode == null)
        { yield break; }

        Type changedObjectType = potentialNode.ObjectType ?? potentialNode.BaseObjectType;
        if (changedObjectType != null)
        {
          if (typeof(IImagePoolObject).IsAssignableFrom(changedObjectType))
          {
            var obj = (potentialNode.Object ?? potentialNode.BaseObject);
            var imagePool = obj as ImagePoolObject;
            // The type can match the pool interface while the object is not an ImagePoolObject;
            // then this walk ends for the node and its subtree.
            if (imagePool == null)
            {
              yield break;
            }
            bool bImageDeleted = false;
            int ID;
            // A deleted causing file that this pool no longer lists still makes the pool count as
            // matching.
            if ((causingEmbeddedFileNode.IsDeleted) && (!imagePool.ContainsFileID(causingEmbeddedFileNode.Name, out ID)))
            {
              bImageDeleted = true;
            }
            // The non-short-circuit | runs ContainsFileID even when bImageDeleted is already true.
            // For example, if "logo" was deleted and no pool lists it, the first pool reached
            // matches, and every buffered file passes the check at 264.
            if(imagePool.ContainsFileID(causingEmbeddedFileNode.Name, out ID) | bImageDeleted)
            {
              // Stored so embedded files visited later in the walk are checked directly against
              // this pool.
              _ImagePool = imagePool;
              if (_ListPossibleImageNodes != null)
              {
                foreach (var possibleImage in _ListPossibleImageNodes)
                {
                  var embeddedObj = (possibleImage.Object ?? possibleImage.BaseObject);
                  if (!(embeddedObj is IEmbeddedFileObject))
                  {
                    // A buffered node whose object is not an embedded file ends the entire walk,
                    // including the pool yield below.
                    yield break;
                  }

                  if (_ImagePool.ContainsFileID(possibleImage.Name, out ID) | bImageDeleted)
                  {
                      yield return new RequiredChange(possibleImage, causingEmbeddedFileNode);
                  }
                }
                // Clearing the buffer keeps a later matching pool from yielding the same files
                // again.
                _ListPossibleImageNodes = null;
              }
              // The pool itself is yielded after any buffered files it matched.
              yield return new RequiredChange(potentialNode, causingEmbeddedFileNode);
            }
          }
          else if (typeof(IEmbeddedFileObject).IsAssignableFrom(changedObjectType))
          {
            if (_ImagePool != null)
            {
              var obj = (potentialNode.Object ?? potentialNode.BaseObject);
              if (!(obj is IEmbeddedFileObject))
              {
                yield break;
              }

              int iTempID;

              bool bImageDeleted = false;
              // The deleted-file rule from the pool branch is applied again against the stored
              // pool.
              if ((causingEmbeddedFileNode.IsDeleted) && (!_ImagePool.ContainsFileID(causingEmbeddedFileNode.Name, out iTempID)))
              {
                bImageDeleted = true;
              }
              if (_ImagePool.ContainsFileID(potentialNode.Name, out iTempID) | bImageDeleted)
              {
                  yield return new RequiredChange(potentialNode, causingEmbeddedFileNode);
              }
            }
            else
            {
              // No matching pool has been seen yet, because non-matching pools never set
              // _ImagePool. This file waits in the buffer until one appears.
              if (_ListPossibleImageNodes == null)
              {
                _ListPossibleImageNodes = new List<IRcsVirtualObjectDataNode>();
              }
              _ListPossibleImageNodes.Add(potentialNode);
            }
          }
        }
      }

      // Depth-first order decides whether an embedded file comes before or after the pool, and so
      // whether it is buffered or checked directly.
      foreach (var child in rootnodeToCheck.ChildNodes)
      {
        foreach (var yieldValue in CollectNecessaryImagePoolObjectAndPossibleOtherImages(causingEmbeddedFileNode, child))
        {
          yield return yieldValue;
        }
      }
    }

    /// <summary>
    /// Tests whether the specified version control node is an object node and is relevant for the current selection/de-selection process.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <returns>
    ///   <c>true</c> if is relevant node for current selection; otherwise, <c>false</c>.
    /// </returns>
    private bool IsRelevantObjectNode(IRcsVirtualProjectNode node)
    {
      // Callers still walk the children of a node that is not relevant, so folders and unchanged
      // nodes do not stop the search.
      Debug.Assert(node != null, "node != null");
      // Only nodes that are objects are relevant.
      // But we also don't want unmodified nodes except for "merge" and if the verification action is in conflict mode.
      return node.IsObjectNode  && (_includeUnmodified || node.IsAdded || node.HasModifiedContent || node.IsDeleted);
    }
  }
}
