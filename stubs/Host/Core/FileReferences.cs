// Stand-in of the environment's file reference manager: a FileID is "<key>|<path>"; a reference
// resolves its path against the project folder and the image search folders; it is linked,
// embedded (an EmbeddedFileObject in the project named by the FileID) or embedded and frozen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Host;

namespace PELTELOR.ElreVia.Core.External
{
    /// <summary>How a reference follows changes of its file: three behaviours, each under two names.</summary>
    public enum AutoUpdateMode
    {
        Always = 0, Auto = Always, UpdateAlways = Always,
        Ask = 1, Prompt = Ask,
        Never = 2, None = Never,
    }

    public interface IEmbeddedFileObject
    {
    }

    public interface IFileReference
    {
        string FileId { get; }
        int ProjectHandle { get; }
        bool Embedded { get; set; }
        bool Frozen { get; }
        AutoUpdateMode AutoUpdateMode { get; set; }
        string RelativePath { get; }
        void Freeze();
        string GetAbsolutePath(bool bResolve);
        byte[] GetPhysicalData();
        void Release(Guid ownerGuid);
    }

    public interface IFileReference2 : IFileReference
    {
        string GetAbsolutePath(bool bResolve, bool bSearchFolders);
    }

    public interface IFileReference3 : IFileReference2
    {
        int OwningProjectHandle { get; }
    }

    public interface IDirectoryList
    {
        string DirectoriesString { get; set; }
    }

    public class FileReferenceEventArgs : EventArgs
    {
        public FileReferenceEventArgs(IFileReference fileReference) { FileReference = fileReference; }
        public IFileReference FileReference { get; }
    }

    public class FileReferenceCancelEventArgs : FileReferenceEventArgs
    {
        public FileReferenceCancelEventArgs(IFileReference fileReference) : base(fileReference) { }
    }

    public interface IFileReferenceManager
    {
        event EventHandler<FileReferenceEventArgs> FileReferenceDataChanged;
        event EventHandler<FileReferenceCancelEventArgs> FileReferencePromptUpdate;
        IFileReference GetExternalFile(string stFileId, int nProjectHandle, bool bCreate);
        /// <summary>A linked reference to an existing file (null when the file is not found), the project's own when it has one; a path below the project folder is kept relative.</summary>
        IFileReference CreateExternalFile(string stPath, int nProjectHandle, Guid ownerGuid);
        IDirectoryList GetDirectoryList(Guid systemFolderGuid);
    }

    public interface IFileReferenceManager3 : IFileReferenceManager
    {
        IFileReference CreateEmbeddedExternalFile(string stFileId, int nProjectHandle, Guid ownerGuid, Stream data);
    }

    /// <summary>The project object that holds an embedded file's data; its name is the FileID.</summary>
    [TypeGuid("{6B1C0F47-2F0B-4E47-9C43-5B1D7C0E2A11}")]
    public class EmbeddedFileObject : GenericObject2, IObject, IEmbeddedFileObject
    {
        [DefaultSerialization("Data"), DefaultDuplication(DuplicationMethod.Deep)]
        internal byte[] _data;
        [DefaultSerialization("Frozen"), DefaultDuplication(DuplicationMethod.ValueCopy)]
        internal bool _bFrozen;
        [DefaultSerialization("AutoUpdateMode"), DefaultDuplication(DuplicationMethod.ValueCopy)]
        internal int _autoUpdateMode;

        public IMetaObject MetaObject { get; set; }
    }

    /// <summary>The project object that remembers how a linked file is updated; its name is the FileID.</summary>
    [TypeGuid("{0E3F6A52-7C1D-4B8E-A2B9-3D4C5E6F7A80}")]
    public class LinkedFileObject : GenericObject2, IObject, IHiddenObject
    {
        [DefaultSerialization("AutoUpdateMode"), DefaultDuplication(DuplicationMethod.ValueCopy)]
        internal int _autoUpdateMode;

        public IMetaObject MetaObject { get; set; }
    }
}

namespace PELTELOR.ElreVia.Host
{
    using PELTELOR.ElreVia.Core;
    using PELTELOR.ElreVia.Core.External;

    class DirectoryList : IDirectoryList
    {
        public string DirectoriesString { get; set; }
    }

    class FileReferenceManager : IFileReferenceManager3
    {
        private readonly Dictionary<Guid, DirectoryList> _directoryLists = new Dictionary<Guid, DirectoryList>();

        public event EventHandler<FileReferenceEventArgs> FileReferenceDataChanged;
        public event EventHandler<FileReferenceCancelEventArgs> FileReferencePromptUpdate;

        public IDirectoryList GetDirectoryList(Guid systemFolderGuid)
        {
            if (!HostServices.SystemFolders.ContainsKey(systemFolderGuid))
                return null;
            DirectoryList list;
            if (!_directoryLists.TryGetValue(systemFolderGuid, out list))
                _directoryLists[systemFolderGuid] = list = new DirectoryList { DirectoriesString = string.Join(";", HostServices.SystemFolders[systemFolderGuid].DefaultDirectories) };
            return list;
        }

        public IFileReference GetExternalFile(string stFileId, int nProjectHandle, bool bCreate)
        {
            if (string.IsNullOrEmpty(stFileId) || stFileId.Split('|').Length != 2)
                return null;
            var reference = new FileReference(this, stFileId, nProjectHandle);
            return bCreate || reference.Known || reference.Exists ? reference : null;
        }

        public IFileReference CreateExternalFile(string stPath, int nProjectHandle, Guid ownerGuid)
        {
            string stProjectDir = ProjectFolder(nProjectHandle);
            string stStored = HostServices.LocalPath(stPath);
            if (stProjectDir != null && Path.IsPathRooted(stStored))
            {
                string stFull = Path.GetFullPath(stStored);
                string stDir = stProjectDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (stFull.StartsWith(stDir, StringComparison.Ordinal))
                    stStored = stFull.Substring(stDir.Length);
            }
            // A file the project already references gives that reference again.
            string stKnown = !HostServices.ObjectManager.ExistsProject(nProjectHandle) ? null : HostServices.ObjectManager.GetAllObjects(nProjectHandle)
                .Select(g => HostServices.ObjectManager.Find(nProjectHandle, g)).Where(mo => mo.Object is LinkedFileObject || mo.Object is EmbeddedFileObject)
                .Select(mo => mo.Name).FirstOrDefault(n => n.Substring(n.IndexOf('|') + 1) == stStored);
            if (stKnown != null)
                return new FileReference(this, stKnown, nProjectHandle);
            string stKey = Guid.NewGuid().ToString("N").Substring(0, 8);
            var reference = new FileReference(this, stKey + "|" + stStored, nProjectHandle);
            if (reference.GetAbsolutePath(true, true) == null)
                return null;
            reference.AutoUpdateMode = AutoUpdateMode.Ask;
            return reference;
        }

        public IFileReference CreateEmbeddedExternalFile(string stFileId, int nProjectHandle, Guid ownerGuid, Stream data)
        {
            var reference = new FileReference(this, stFileId, nProjectHandle);
            // A FileID the project already has gets a new key: the new reference is a copy of its own.
            if (reference.Known)
                reference = new FileReference(this, Guid.NewGuid().ToString("N").Substring(0, 8) + stFileId.Substring(stFileId.IndexOf('|')), nProjectHandle);
            var bytes = new MemoryStream();
            data.CopyTo(bytes);
            reference.Embed(bytes.ToArray());
            return reference;
        }

        internal static string ProjectFolder(int nProjectHandle)
        {
            ProjectData project = HostServices.ObjectManager.FindProject(nProjectHandle);
            return project?.Path != null ? Path.GetDirectoryName(Path.GetFullPath(HostServices.LocalPath(project.Path))) : null;
        }

        /// <summary>The folders a relative path is looked up in: the project folder, then the image search folders.</summary>
        internal IEnumerable<string> SearchFolders(int nProjectHandle)
        {
            string stProjectDir = ProjectFolder(nProjectHandle) ?? Directory.GetCurrentDirectory();
            yield return stProjectDir;
            foreach (DirectoryList list in _directoryLists.Values)
                foreach (string stDir in list.DirectoriesString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    yield return Path.Combine(stProjectDir, HostServices.LocalPath(stDir));
        }

        internal void RaiseDataChanged(IFileReference reference)
        {
            FileReferenceDataChanged?.Invoke(this, new FileReferenceEventArgs(reference));
        }

        /// <summary>Tells the reference's users that its file changed on disk, as its auto-update mode says.</summary>
        public void NotifyFileChanged(IFileReference reference)
        {
            if (reference.Frozen || reference.AutoUpdateMode == AutoUpdateMode.Never)
                return;
            ((FileReference)reference).Refresh();
            if (reference.AutoUpdateMode == AutoUpdateMode.Ask)
                FileReferencePromptUpdate?.Invoke(this, new FileReferenceCancelEventArgs(reference));
            RaiseDataChanged(reference);
        }
    }

    class FileReference : IFileReference3
    {
        private readonly FileReferenceManager _manager;

        public FileReference(FileReferenceManager manager, string stFileId, int nProjectHandle)
        {
            _manager = manager;
            FileId = stFileId;
            ProjectHandle = nProjectHandle;
        }

        public string FileId { get; }
        public int ProjectHandle { get; }
        public int OwningProjectHandle { get { return ProjectHandle; } }
        public string RelativePath { get { return FileId.Substring(FileId.IndexOf('|') + 1); } }
        internal bool Exists { get { return GetAbsolutePath(true, true) != null; } }
        internal bool Known { get { return Objects.ExistsProject(ProjectHandle) && Objects.GetAllObjects(ProjectHandle, FileId).Length > 0; } }

        private ObjectManager Objects { get { return HostServices.ObjectManager; } }

        private T FindObject<T>() where T : class
        {
            foreach (Guid guid in Objects.GetAllObjects(ProjectHandle, FileId))
            {
                T obj = Objects.Find(ProjectHandle, guid)?.Object as T;
                if (obj != null)
                    return obj;
            }
            return null;
        }

        private EmbeddedFileObject EmbeddedObject { get { return FindObject<EmbeddedFileObject>(); } }

        public bool Embedded
        {
            get { return EmbeddedObject != null; }
            set
            {
                if (value == Embedded)
                    return;
                if (value)
                {
                    string stPath = GetAbsolutePath(true, true);
                    Embed(File.ReadAllBytes(stPath ?? throw new FileNotFoundException("No file " + RelativePath)));
                }
                else
                {
                    AutoUpdateMode mode = AutoUpdateMode;
                    Objects.RemoveObject(ProjectHandle, EmbeddedObject.MetaObject.ObjectGuid);
                    AutoUpdateMode = mode;
                }
                _manager.RaiseDataChanged(this);
            }
        }

        internal void Embed(byte[] data)
        {
            AutoUpdateMode mode = AutoUpdateMode;
            EmbeddedFileObject embedded = EmbeddedObject;
            if (embedded == null)
            {
                Objects.AddObject(ProjectHandle, Guid.Empty, Guid.NewGuid(), new EmbeddedFileObject { _data = data, _autoUpdateMode = (int)mode }, FileId, -1);
                LinkedFileObject linked = FindObject<LinkedFileObject>();
                if (linked != null)
                    Objects.RemoveObject(ProjectHandle, linked.MetaObject.ObjectGuid);
            }
            else
            {
                embedded._data = data;
            }
        }

        public bool Frozen
        {
            get { return EmbeddedObject?._bFrozen ?? false; }
        }

        public void Freeze()
        {
            if (!Embedded)
                Embedded = true;
            EmbeddedObject._bFrozen = true;
        }

        public AutoUpdateMode AutoUpdateMode
        {
            get
            {
                EmbeddedFileObject embedded = EmbeddedObject;
                if (embedded != null)
                    return (AutoUpdateMode)embedded._autoUpdateMode;
                LinkedFileObject linked = FindObject<LinkedFileObject>();
                return linked != null ? (AutoUpdateMode)linked._autoUpdateMode : AutoUpdateMode.Ask;
            }
            set
            {
                EmbeddedFileObject embedded = EmbeddedObject;
                if (embedded != null)
                {
                    embedded._autoUpdateMode = (int)value;
                    return;
                }
                LinkedFileObject linked = FindObject<LinkedFileObject>();
                if (linked != null)
                    linked._autoUpdateMode = (int)value;
                else if (Objects.ExistsProject(ProjectHandle))
                    Objects.AddObject(ProjectHandle, Guid.Empty, Guid.NewGuid(), new LinkedFileObject { _autoUpdateMode = (int)value }, FileId, -1);
            }
        }

        public string GetAbsolutePath(bool bResolve)
        {
            return GetAbsolutePath(bResolve, true);
        }

        public string GetAbsolutePath(bool bResolve, bool bSearchFolders)
        {
            string stPath = HostServices.LocalPath(RelativePath);
            if (Path.IsPathRooted(stPath))
                return !bResolve || File.Exists(stPath) ? stPath : null;
            IEnumerable<string> folders = _manager.SearchFolders(ProjectHandle);
            if (!bSearchFolders)
                folders = folders.Take(1);
            foreach (string stFolder in folders)
            {
                string stCandidate = Path.GetFullPath(Path.Combine(stFolder, stPath));
                if (!bResolve || File.Exists(stCandidate))
                    return stCandidate;
            }
            return null;
        }

        /// <summary>The embedded data when embedded, else the linked file's bytes (null when it does not resolve).</summary>
        public byte[] GetPhysicalData()
        {
            EmbeddedFileObject embedded = EmbeddedObject;
            if (embedded != null)
                return embedded._data;
            string stPath = GetAbsolutePath(true, true);
            return stPath != null ? File.ReadAllBytes(stPath) : null;
        }

        /// <summary>Reads the file again into an embedded, not frozen reference.</summary>
        internal void Refresh()
        {
            EmbeddedFileObject embedded = EmbeddedObject;
            string stPath = GetAbsolutePath(true, true);
            if (embedded != null && !embedded._bFrozen && stPath != null)
                embedded._data = File.ReadAllBytes(stPath);
        }

        public void Release(Guid ownerGuid)
        {
        }

        public override bool Equals(object obj)
        {
            return obj is FileReference other && other.FileId == FileId && other.ProjectHandle == ProjectHandle;
        }

        public override int GetHashCode()
        {
            return FileId.GetHashCode() ^ ProjectHandle;
        }
    }
}
