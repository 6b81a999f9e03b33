/*
 * Gathers the services the image pool code needs into one object that is filled by
 * attribute-driven injection. Constructing it hands the instance and its runtime type to the
 * component model singleton, which reads the InjectSingleInstance and InjectFrameForm attributes
 * on the properties. Apart from the frame form wrapper, each property holds a provider for a
 * service rather than the service itself, so code using the bag reaches each service through its
 * provider. Some attributes add Shared or Optional flags for the injector to read. The bag has no
 * logic of its own.
 */
using PELTELOR.ElreVia.Core.ComponentModel;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Core.TargetSettings;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.Utilities;

using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>
    /// Bundles dependency injection
    /// </summary>
    /// <since>3.4.1.0</since>
    internal class DependencyBag : IDependencyInjectable
    {
        /// <summary>
        /// Injection is requested inside the constructor, so each new bag has already been passed
        /// to the component model before the caller receives it. GetType() passes the runtime type,
        /// which differs from DependencyBag only for a subclass.
        /// </summary>
        public DependencyBag()
        {
            ComponentModel.ComponentModel.Singleton.InjectDependencies(this, this.GetType());
        }

        /// <summary>
        /// Left empty: nothing is checked or recomputed once injection is done, so the bag stays a
        /// plain holder of providers.
        /// </summary>
        public void InjectionComplete()
        {
        }

        /// <summary>
        /// Private setters keep code outside this class from replacing a provider. The attribute
        /// and the property type go together: every property typed ISharedSingleInstanceProvider
        /// carries Shared = true, and every ISingleInstanceProvider property omits Shared. A new
        /// property should keep that pairing.
        /// </summary>
        [InjectSingleInstance]
        public ISingleInstanceProvider<IUndoManager> UndoMgrProvider { get; private set; }

        /// <summary>
        /// This is the only property marked both Shared and Optional; the three other Optional
        /// properties use the non-shared provider type.
        /// </summary>
        [InjectSingleInstance(Shared = true, Optional = true)]
        public ISharedSingleInstanceProvider<IFeatureSettingsManager> FeatureSettingsMgrProvider { get; private set; }

        [InjectSingleInstance]
        public ISingleInstanceProvider<IGlobalImagePoolObject> GlobalImagePoolObjectProvider { get;  private set; }
        
        [InjectSingleInstance]
        public ISingleInstanceProvider<IImagePoolSearcher> ImagePoolSearcherProvider { get; private set; }

        [InjectSingleInstance]
        public ISingleInstanceProvider<IGlobalImagePoolSearcher> GlobalImagePoolSearcherProvider { get; private set; }

        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<ITargetSettingsManager> TargetSettingsMgrProvider { get; private set; }
        
        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<ITargetSettingsProvider> TargetSettingsProviderProvider { get; private set; }

        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<IObjectManager8> ObjectMgrProvider { get; private set; }

        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<IMessageStorage> MessageStorageProvider { get; private set; }

        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<IOptionStorage> OptionStorageProvider { get; private set; }

        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<IEngine3> EngineProvider { get; private set; }

        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<ILanguageModelManager> LanguageModelMgrProvider { get; private set; }

        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<ICompilerVersionManager6> CompilerVersionMgrProvider { get; private set; }

        /// <summary>
        /// This is the only member injected through InjectFrameForm, and the only one that holds a
        /// wrapper directly instead of a provider.
        /// </summary>
        [InjectFrameForm]
        public IWinFormWrapperProxy FrameFormProxy {get; private set; }

        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<IMessageServiceWithKeys> MessageServiceProvider { get; private set; }

        /// <summary>
        /// Writes binary archives
        /// </summary>
        [InjectSingleInstance]
        public ISingleInstanceProvider<IArchiveWriter> BinaryArchiveWriterProvider { get; private set; }

        /// <summary>
        /// Reads binary archives
        /// </summary>
        [InjectSingleInstance]
        public ISingleInstanceProvider<IArchiveReader> BinaryArchiveReaderProvider { get; private set; }

        /// <summary>
        /// Provides library loader (if available)
        /// </summary>
        [InjectSingleInstance(Shared = true)]
        public ISharedSingleInstanceProvider<ILibraryLoader6> LibraryLoaderProvider { get; private set; }

        /// <summary>
        /// Provides the current code generation environment, if present.
        /// </summary>
        /// <since>3.5.10.0</since>
        [InjectSingleInstance(Optional = true)]
        public ISingleInstanceProvider<IImagePoolCodeGenerationEnvironment> ImagePoolCodeGenerationEnvironmentProvider { get; private set; }

        /// <summary>
        /// Provides the path provider.
        /// </summary>
        /// <since>3.5.10.0</since>
        [InjectSingleInstance(Optional = true)]
        public ISingleInstanceProvider<ILegacyAbsoluteImagePathProvider> LegacyAbsoluteImagePathProviderProvider { get; private set; }

        /// <summary>
        /// Provides the image constraint provider.
        /// </summary>
        /// <since>3.5.10.0</since>
        [InjectSingleInstance(Optional = true)]
        public ISingleInstanceProvider<ITargetConstraintImageRestrictionsProvider> TargetConstraintImageRestrictionsProviderProvider { get; private set; }
    }
}
