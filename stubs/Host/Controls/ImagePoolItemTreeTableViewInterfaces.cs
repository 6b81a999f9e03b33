// Part of the stand-in of the environment's controls library: the host's interfaces of the
// image-ID cell editor and renderer that other editors create by TypeGuid.
using System;
using PELTELOR.ElreVia.Controls.Controls;

namespace PELTELOR.ElreVia.ImagePool
{
    public delegate void ImagePoolItemTreeTableViewEditorExceptionHandler(Exception exception);

    public interface IImagePoolItemTreeTableViewEditor : ITreeTableViewEditor
    {
        // Sets where image pools are searched: project, start object, whether it is an application.
        void Initialize(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid);

        event ImagePoolItemTreeTableViewEditorExceptionHandler ExceptionDuringEditing;
    }

    public interface IImagePoolItemTreeTableViewRenderer : ITreeTableViewRenderer
    {
        int MinimumWidth { get; set; }

        void Initialize(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid);
    }
}
