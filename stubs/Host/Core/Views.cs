// Stand-in of the environment's editor, view, command and online-help API.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.Core
{
    public interface IEditor
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        IMetaObject GetObjectToRead();
        IMetaObject GetObjectToModify();
        void SetObject(int nProjectHandle, Guid objectGuid);
        void Reload();
        void Save(bool bCommit);
    }

    /// <summary>A found text range: a position (object-defined id plus offset) and a length.</summary>
    public struct SourceRange
    {
        public SourceRange(long nPosition, int nLength) { Position = nPosition; Length = nLength; }
        public long Position { get; }
        public int Length { get; }
    }

    /// <summary>Packs an object-defined position id and a character offset into one search position.</summary>
    public static class PositionHelper
    {
        public static long CombinePosition(long nPositionId, short nOffset)
        {
            return (nPositionId << 16) | (ushort)nOffset;
        }

        public static void SplitPosition(long nPosition, out long nPositionId, out short nOffset)
        {
            nPositionId = nPosition >> 16;
            nOffset = (short)(nPosition & 0xFFFF);
        }
    }
}

namespace PELTELOR.ElreVia.Core.Views
{
    [Flags]
    public enum DockingPosition { Float = 1 }

    public interface IView
    {
        Control Control { get; }
        string Caption { get; }
    }

    public interface IEditorView : IView
    {
        IEditor Editor { get; }
        bool CanExecuteStandardCommand(Guid commandGuid);
        void ExecuteStandardCommand(Guid commandGuid);
    }

    public interface IEditorViewFactory
    {
        string Name { get; }
        IEditorView Create();
        bool AcceptsObjectType(Type objectItfType, Type[] embeddedObjectItfTypes);
    }

    public interface IModelessEditorViewFactory : IEditorViewFactory
    {
    }

    public interface IPropertiesEditorView
    {
        Control Control { get; }
        void Initialize(IEditor editor);
        void Reload();
        void Save(bool bCommit);
    }

    public interface IPropertiesEditorViewFactory
    {
        string Name { get; }
        IPropertiesEditorView Create(IMetaObjectStub mos);
        bool AcceptsObjectType(Type objectType, Type[] embeddedObjectTypes);
    }

    public interface IValidateableControl
    {
        bool Validate(ref string stMessage, ref Control failedControl);
    }

    public interface ISupportsMultiSelection
    {
        IEnumerable<SourceRange> GetSelection();
        void Select(IEnumerable<SourceRange> selection);
    }

    /// <summary>Find and replace in an open editor, at the positions that the object reports.</summary>
    public interface IEditorBasedFindReplace
    {
        void Select(long nPosition, int nLength);
        void GetSelection(out long nPosition, out int nLength);
        bool UndoableReplace(long nPosition, int nLength, string stReplacement);
    }
}

namespace PELTELOR.ElreVia.Core.Commands
{
    public interface IStandardCommand
    {
        string Name { get; }
        string Description { get; }
        Guid Category { get; }
        string[] BatchCommand { get; }
        bool Enabled { get; }
        bool IsVisible(bool bContextMenu);
        void ExecuteBatch(string[] arguments);
    }

    public class BatchInteractiveException : Exception
    {
        public BatchInteractiveException(string[] batchCommand)
            : base("The command '" + string.Join(" ", batchCommand) + "' needs the environment's window.") { }
    }

    public class BatchTooManyArgumentsException : Exception
    {
        public BatchTooManyArgumentsException(string[] batchCommand, int nGiven, int nExpected)
            : base("The command '" + string.Join(" ", batchCommand) + "' takes " + nExpected + " arguments, " + nGiven + " given.") { }
    }
}
