// Stand-in of the environment's service interfaces that the plug-in injects: options, messages,
// undo, target and feature settings, language models, compiler versions, library loading.
using System;
using System.Drawing;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.Options
{
    public enum OptionRoot { User, Project, Packages }

    public interface IOptionKey
    {
        bool HasValue(string stName, Type type);
        object this[string stName] { get; set; }
        IOptionKey CreateSubKey(string stName);
    }

    public interface IOptionStorage
    {
        IOptionKey GetRootKey(OptionRoot root);
    }

    public interface ISystemFolder
    {
        string Name { get; }
        OptionRoot OptionRoot { get; }
        string[] DefaultDirectories { get; }
    }

    public enum FeatureSettingAccess { Normal }

    public interface IFeatureSettingProvider
    {
        string Id { get; }
        Guid GroupProvider { get; }
        string Name { get; }
        bool DefaultValue { get; }
        FeatureSettingAccess Access { get; }
        bool HookBeforeSet(bool bValue);
        void HookAfterSet(bool bValue);
        bool HookGet(bool bValue);
    }

    public interface IFeatureSettingsManager
    {
        bool GetFeatureSettingValue(string stGroup, string stId, bool bDefault);
    }
}

namespace PELTELOR.ElreVia.Core.Messages
{
    public enum Severity { Error }

    public interface IMessageCategory
    {
        string Text { get; }
        Icon Icon { get; }
    }

    public interface IMessage
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        long Position { get; }
        string Text { get; }
        Severity Severity { get; }
    }

    public interface IMessageStorage
    {
        void AddMessage(IMessageCategory category, IMessage message);
    }

    public interface IMessageServiceWithKeys
    {
        void Error(string stMessage, string stKey);
    }
}

namespace PELTELOR.ElreVia.Core
{
    public interface IUndoableAction
    {
        string Description { get; }
        object Undo();
        object Redo();
        bool Merge(IUndoableAction action);
    }

    public interface IUndoManager
    {
        bool CanUndo { get; }
        bool CanRedo { get; }
        object Undo();
        object Redo();
        void AddAction(IUndoableAction action);
        void BeginCompoundAction(string stDescription);
        void EndCompoundAction();
    }

    public interface ICompilerVersionManager6
    {
        bool CompilerVersionGreaterEq(int nMajor, int nMinor, int nServicePack, int nPatch);
    }

    public interface ILibraryLoader6
    {
        void LoadPlaceholderLibrary(string stPlaceholder, string stDefaultResolution, int nProjectHandle, Guid applicationGuid, Guid libManGuid, bool bSystemLibrary);
    }
}

namespace PELTELOR.ElreVia.Core.TargetSettings
{
    public interface ITargetSettingsUser
    {
    }

    public interface IRegisteredTargetSetting
    {
        /// <summary>The value for the device that the object belongs to.</summary>
        string GetValue(int nProjectHandle, Guid objectGuid);
    }

    public interface ITargetSettingsProvider
    {
        IRegisteredTargetSetting GetSetting(string stName);
    }

    public interface ITargetSettingsManager
    {
    }
}

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    public enum TokenType { Identifier }

    public interface IToken
    {
    }

    public interface IScanner
    {
        /// <summary>Reads the next token if it has the type; returns the matched length (0: no match).</summary>
        int Match(TokenType type, bool bConsume, out IToken token);
    }

    public interface ILanguageModelManager
    {
        IScanner CreateScanner(string stText, bool bIdentifiers, bool bKeywords, bool bLiterals, bool bComments);
        void RemoveLanguageModelOfObject(int nProjectHandle, Guid objectGuid);
    }
}
