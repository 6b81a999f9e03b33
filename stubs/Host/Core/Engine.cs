// Stand-in of the environment's engine API: projects, resources, messages, frame, editors,
// commands and OEM customization as the plug-in reaches them through IEngine3.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.Core
{
    [Flags]
    public enum ProjectAttributes { None = 0, Primary = 1 }

    public delegate void ProjectEventHandler(IProject project);
    public delegate void ProjectSwitchedEventHandler(IProject oldProject, IProject newProject);

    public interface IProject
    {
        int Handle { get; }
        string Path { get; }
        string Id { get; }
        bool Primary { get; }
        bool Library { get; }
        event ProjectEventHandler PathChanged;
        void Save();
        void Close();
    }

    public interface IProjectManager
    {
        IProject PrimaryProject { get; }
        IProject[] Projects { get; }
        IProject GetProjectByHandle(int nProjectHandle);
        IProject OpenProject(string stPath, ProjectAttributes attributes);
        event ProjectSwitchedEventHandler BeforePrimaryProjectSwitched;
        event ProjectSwitchedEventHandler PrimaryProjectSwitched;
    }

    public interface IResourceManager
    {
        Icon GetIcon(Type type, string stName);
        Bitmap GetBitmap(Type type, string stName);
    }

    public interface IMessageService
    {
        void Error(string stMessage);
    }

    public interface IFrame
    {
        void DisplayContextMenu(Guid menuGuid, object context, object selection, Control control, Point location);
        /// <summary>The view that has the focus in the frame, or null.</summary>
        IView ActiveView { get; }
        IView[] OpenViews { get; }
    }

    public interface IEditorManager
    {
        IEditor[] GetEditors(int nProjectHandle, Guid objectGuid);
    }

    public interface ICommandManager
    {
    }

    public interface ICommandManager2 : ICommandManager
    {
        void ExecuteCommand(Guid commandGuid, params string[] arguments);
    }

    public interface IOEMCustomization
    {
        bool HasValue(string stSection, string stKey);
        string GetStringValue(string stSection, string stKey);
    }

    public delegate void EngineExitingHandler();

    public interface IEngine
    {
        IProjectManager Projects { get; }
        IResourceManager ResourceManager { get; }
        IMessageService MessageService { get; }
        IFrame Frame { get; }
        IEditorManager EditorManager { get; }
        ICommandManager CommandManager { get; }
        IOEMCustomization OEMCustomization { get; }
        IFileReferenceManager FileReferenceManager { get; }
        event EngineExitingHandler Exiting;
    }

    public interface IEngine3 : IEngine
    {
    }
}
