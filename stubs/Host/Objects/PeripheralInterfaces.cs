// Stand-in of the API of the environment's other object plug-ins and services that the image
// pool reaches: applications, devices, library managers, text lists, project information,
// project archives and revision control hooks.
using System;
using System.Collections.Generic;
using System.IO;

namespace PELTELOR.ElreVia.ApplicationObject
{
    public interface IApplicationObject
    {
    }
}

namespace PELTELOR.ElreVia.DeviceObject
{
    public interface IDeviceObject
    {
    }
}

namespace PELTELOR.ElreVia.LibManObject
{
    public interface ILibraryInfo
    {
        string DisplayName { get; }
    }

    public interface ILibManItem
    {
        string Namespace { get; }
        ILibManItem[] GetDependencies();
    }

    public interface IManagedLibManItem : ILibManItem
    {
        ILibraryInfo ManagedLibrary { get; }
    }

    public interface IPlaceholderLibManItem : ILibManItem
    {
        ILibraryInfo EffectiveResolution { get; }
    }

    public interface ILibManObject
    {
        ILibManItem[] GetAllLibraries(bool bRecursive);
    }
}

namespace PELTELOR.ElreVia.TextList
{
    public interface ITextListObject
    {
    }
}

namespace PELTELOR.ElreVia.ProjectInfoObject
{
    public interface IProjectInfoObject
    {
        void PutValue(string stKey, object value);
    }
}

namespace PELTELOR.ElreVia.ProjectArchive
{
    public enum PromptOverwriteResult { Overwrite, Skip, Cancel, RelativePath, AbsolutePath }

    public interface IExtractProjectArchiveNotifyHandler
    {
        PromptOverwriteResult PromptOverwrite(string stPath, string stMessage);
    }

    public interface IExtractProjectArchiveNotifyHandler3 : IExtractProjectArchiveNotifyHandler
    {
        PromptOverwriteResult PromptAbsolutePath(string stPath);
    }

    public interface IProjectArchiveCategory
    {
        string Name { get; }
        bool SelectByDefault { get; }
        IEnumerable<string> GetArchiveItemIds(int nProjectHandle);
        string GetArchiveItemDisplayName(string stArchiveItemId);
        void SaveArchiveItem(int nProjectHandle, string stArchiveItemId, Stream stream);
        bool ExtractArchiveItem(string stProjectFilePath, string stArchiveItemId, Stream stream, IExtractProjectArchiveNotifyHandler notifyHandler);
    }

    public interface IProjectArchiveCategoryStateful : IProjectArchiveCategory
    {
        void FinishArchiveItems(string stProjectFilePath, string[] stArchiveItemIds);
    }
}

namespace PELTELOR.ElreVia.RevisionControlHooks
{
    public enum RcsSelectionVerificationAction { VerifyCommit, VerifyUpdate, VerifyMerge, VerifyUpdateFailed }

    public interface IRcsVirtualProjectNode
    {
        string Name { get; }
        bool IsObjectNode { get; }
        bool IsAdded { get; }
        bool IsDeleted { get; }
        bool HasModifiedContent { get; }
        string Url { get; }
        string BaseRevisionID { get; }
        IRcsVirtualObjectDataNode PartialObjectDataNode { get; }
        IEnumerable<IRcsVirtualProjectNode> ChildNodes { get; }
    }

    public interface IRcsVirtualObjectDataNode : IRcsVirtualProjectNode
    {
        Type ObjectType { get; }
        Type BaseObjectType { get; }
        object Object { get; }
        object BaseObject { get; }
    }

    public interface IRcsVirtualProject
    {
        IRcsVirtualProjectNode RootNode { get; }
    }

    public interface IRcsSelectionVerificationArgs
    {
        RcsSelectionVerificationAction Action { get; }
        IRcsVirtualProject VirtualProject { get; }
        IEnumerable<IRcsVirtualProjectNode> UserWantsToSelect { get; }
        IEnumerable<IRcsVirtualProjectNode> HooksWantToSelect { get; }
        IEnumerable<IRcsVirtualProjectNode> UserWantsToDeSelect { get; }
        IEnumerable<IRcsVirtualProjectNode> HooksWantToDeSelect { get; }
        void RequestSelection(IRcsVirtualProjectNode necessaryNode, IRcsVirtualProjectNode causingNode, string stReason);
        void RequestDeSelection(IRcsVirtualProjectNode necessaryNode, IRcsVirtualProjectNode causingNode, string stReason);
    }

    public interface IRcsSelectionVerificationArgsWithUrlAndRevision : IRcsSelectionVerificationArgs
    {
        void RequestSelection(IRcsVirtualProjectNode necessaryNode, IRcsVirtualProjectNode causingNode, string stReason, string stUrl, string stRevisionId);
    }

    public interface IRcsSelectionVerificationHook
    {
        void VerifySelection(IRcsSelectionVerificationArgs args);
    }
}
