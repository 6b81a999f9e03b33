/*
 * Hands the plug-in its environment services through static members that all read from one
 * DependencyBag, created on the first access and then kept. Properties return a provider's Value
 * on every read, while the Create methods call a provider's Create on every call. Only
 * FeatureSettingsMgrOrNull and TryCreateTargetConstraintImageRestrictionsProvider allow the
 * provider itself to be absent; the others dereference it directly.
 */
using System;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Core.TargetSettings;

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>
    /// The plug-in's access to the environment, through the providers that the environment
    /// injects into the <see cref="DependencyBag"/>.
    /// </summary>
    internal static class APEnvironment
    {
        /// <summary>
        /// Null until the first read of Bag, then the one bag that every member uses.
        /// </summary>
        private static DependencyBag s_bag;

        private static DependencyBag Bag
        {
            // The ?? assignment creates the bag only when none is stored yet, so later reads get
            // the same instance.
            get { return s_bag ?? (s_bag = new DependencyBag()); }
        }

        public static IObjectManager8 ObjectMgr
        {
            // Nothing is cached here: each read takes the provider's Value again, as do the other
            // service properties.
            get { return Bag.ObjectMgrProvider.Value; }
        }

        public static IEngine3 Engine
        {
            get { return Bag.EngineProvider.Value; }
        }

        public static ICompilerVersionManager6 CompilerVersionMgr
        {
            get { return Bag.CompilerVersionMgrProvider.Value; }
        }

        public static ITargetSettingsProvider TargetSettingsProvider
        {
            get { return Bag.TargetSettingsProviderProvider.Value; }
        }

        public static IOptionStorage OptionStorage
        {
            get { return Bag.OptionStorageProvider.Value; }
        }

        public static IMessageServiceWithKeys MessageService
        {
            get { return Bag.MessageServiceProvider.Value; }
        }

        public static IMessageStorage MessageStorage
        {
            get { return Bag.MessageStorageProvider.Value; }
        }

        public static ILanguageModelManager LanguageModelMgr
        {
            get { return Bag.LanguageModelMgrProvider.Value; }
        }

        public static ILibraryLoader6 LibraryLoader
        {
            get { return Bag.LibraryLoaderProvider.Value; }
        }

        /// <summary>The feature settings manager, or null where the environment has none.</summary>
        public static IFeatureSettingsManager FeatureSettingsMgrOrNull
        {
            // The ?. gives null when the bag has no such provider, where the members without it
            // would throw NullReferenceException.
            get { return Bag.FeatureSettingsMgrProvider?.Value; }
        }

        public static IWin32Window FrameForm
        {
            // Comes from the proxy's WinForm rather than from a provider's Value.
            get { return Bag.FrameFormProxy.WinForm; }
        }

        public static IUndoManager CreateUndoMgr()
        {
            // Each call goes to the provider's Create again, and the caller gets whatever it
            // returns.
            return Bag.UndoMgrProvider.Create();
        }

        public static IArchiveWriter CreateBinaryArchiveWriter()
        {
            return Bag.BinaryArchiveWriterProvider.Create();
        }

        public static IArchiveReader CreateBinaryArchiveReader()
        {
            return Bag.BinaryArchiveReaderProvider.Create();
        }

        public static IImagePoolSearcher CreateImagePoolSearcher()
        {
            return Bag.ImagePoolSearcherProvider.Create();
        }

        public static IGlobalImagePoolSearcher CreateGlobalImagePoolSearcher()
        {
            return Bag.GlobalImagePoolSearcherProvider.Create();
        }

        public static IObject CreateGlobalImagePoolObject()
        {
            return Bag.GlobalImagePoolObjectProvider.Create();
        }

        /// <summary>The target's image restrictions provider, or null where the environment has none.</summary>
        public static ITargetConstraintImageRestrictionsProvider TryCreateTargetConstraintImageRestrictionsProvider()
        {
            // Null both when the bag has no such provider and when Create returns null.
            return Bag.TargetConstraintImageRestrictionsProviderProvider?.Create();
        }
    }
}
