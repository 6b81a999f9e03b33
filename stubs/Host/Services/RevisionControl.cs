// Stand-in of what the environment's revision control system hands its selection verification
// hooks: a virtual project of nodes built from a project (object nodes with their object data,
// change flags, base revision and URL) and the verification arguments, which record the
// selections and deselections that the hooks request.
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.RevisionControlHooks;

namespace PELTELOR.ElreVia.Host
{
    /// <summary>
    /// A node of the virtual project. An object node carries its object data itself (so it has no
    /// partial object data node): the current object (null when deleted) and the base revision's
    /// object (null when added); the stand-in has no other revision, so both are the project's.
    /// </summary>
    class RcsNode : IRcsVirtualObjectDataNode
    {
        public readonly List<RcsNode> Children = new List<RcsNode>();

        public string Name { get; set; }
        public bool IsObjectNode { get; set; }
        public bool IsAdded { get; set; }
        public bool IsDeleted { get; set; }
        public bool HasModifiedContent { get; set; }
        public string Url { get; set; }
        public string BaseRevisionID { get; set; }
        public IRcsVirtualObjectDataNode PartialObjectDataNode { get { return null; } }
        public IEnumerable<IRcsVirtualProjectNode> ChildNodes { get { return Children; } }
        public object Object { get; set; }
        public object BaseObject { get; set; }
        public Type ObjectType { get { return Object?.GetType(); } }
        public Type BaseObjectType { get { return BaseObject?.GetType(); } }
    }

    class RcsVirtualProject : IRcsVirtualProject
    {
        private readonly Dictionary<string, RcsNode> _byFullName = new Dictionary<string, RcsNode>();

        /// <summary>The project's objects under a root node, each unmodified at base revision 1.</summary>
        public RcsVirtualProject(IProject project)
        {
            Root = new RcsNode { Name = project.Id, Url = "rcs:/" + project.Id };
            ObjectManager objects = HostServices.ObjectManager;
            var nodes = new Dictionary<Guid, RcsNode> { { Guid.Empty, Root } };
            foreach (Guid guid in objects.GetAllObjects(project.Handle))
            {
                MetaObject mo = objects.Find(project.Handle, guid);
                string stFullName = objects.GetFullName(project.Handle, guid);
                nodes[guid] = _byFullName[stFullName] = new RcsNode
                {
                    Name = mo.Name, IsObjectNode = true, Object = mo.RawObject, BaseObject = mo.RawObject,
                    Url = Root.Url + "/" + stFullName, BaseRevisionID = "1",
                };
            }
            foreach (Guid guid in objects.GetAllObjects(project.Handle))
            {
                RcsNode parent;
                nodes.TryGetValue(objects.Find(project.Handle, guid).ParentObjectGuid, out parent);
                (parent ?? Root).Children.Add(nodes[guid]);
            }
        }

        public RcsNode Root { get; }
        public IRcsVirtualProjectNode RootNode { get { return Root; } }

        public RcsNode Find(string stFullName)
        {
            RcsNode node;
            return _byFullName.TryGetValue(stFullName, out node) ? node : null;
        }

        /// <summary>A node of an object that was deleted and is no longer in the project; its base revision held <paramref name="baseObject"/>.</summary>
        public RcsNode AddDeleted(string stName, object baseObject)
        {
            var node = new RcsNode { Name = stName, IsObjectNode = true, IsDeleted = true, BaseObject = baseObject, Url = Root.Url + "/" + stName, BaseRevisionID = "1" };
            Root.Children.Add(node);
            return _byFullName[stName] = node;
        }
    }

    class RcsRequest
    {
        public bool Select;
        public IRcsVirtualProjectNode Necessary;
        public IRcsVirtualProjectNode Causing;
        public string Reason;
        public string Url;
        public string RevisionId;
    }

    class RcsSelectionVerificationArgs : IRcsSelectionVerificationArgsWithUrlAndRevision
    {
        public readonly List<IRcsVirtualProjectNode> Select = new List<IRcsVirtualProjectNode>();
        public readonly List<IRcsVirtualProjectNode> DeSelect = new List<IRcsVirtualProjectNode>();
        public readonly List<RcsRequest> Requests = new List<RcsRequest>();

        public RcsSelectionVerificationArgs(RcsSelectionVerificationAction action, IRcsVirtualProject virtualProject)
        {
            Action = action;
            VirtualProject = virtualProject;
        }

        public RcsSelectionVerificationAction Action { get; }
        public IRcsVirtualProject VirtualProject { get; }
        public IEnumerable<IRcsVirtualProjectNode> UserWantsToSelect { get { return Select; } }
        /// <summary>Empty: the stand-in runs the hooks once, with no earlier requests.</summary>
        public IEnumerable<IRcsVirtualProjectNode> HooksWantToSelect { get { return Enumerable.Empty<IRcsVirtualProjectNode>(); } }
        public IEnumerable<IRcsVirtualProjectNode> UserWantsToDeSelect { get { return DeSelect; } }
        public IEnumerable<IRcsVirtualProjectNode> HooksWantToDeSelect { get { return Enumerable.Empty<IRcsVirtualProjectNode>(); } }

        public void RequestSelection(IRcsVirtualProjectNode necessaryNode, IRcsVirtualProjectNode causingNode, string stReason)
        {
            Requests.Add(new RcsRequest { Select = true, Necessary = necessaryNode, Causing = causingNode, Reason = stReason });
        }

        public void RequestDeSelection(IRcsVirtualProjectNode necessaryNode, IRcsVirtualProjectNode causingNode, string stReason)
        {
            Requests.Add(new RcsRequest { Select = false, Necessary = necessaryNode, Causing = causingNode, Reason = stReason });
        }

        public void RequestSelection(IRcsVirtualProjectNode necessaryNode, IRcsVirtualProjectNode causingNode, string stReason, string stUrl, string stRevisionId)
        {
            Requests.Add(new RcsRequest { Select = true, Necessary = necessaryNode, Causing = causingNode, Reason = stReason, Url = stUrl, RevisionId = stRevisionId });
        }
    }
}
