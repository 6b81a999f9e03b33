using System;
using System.Collections;
using System.Drawing;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.ImagePool;

namespace PELTELOR.ElreVia.ImagePool {
    /// <summary>
    /// Names of the implicit compiler methods
    /// </summary>
    internal abstract class CompilerMethods {
        /// <summary/>
        public const string Init = "FB_Init";

        /// <summary/>
        public const string Exit = "FB_Exit";

        /// <summary/>
        public const string Reinit = "FB_Reinit";
    }
}

namespace PELTELOR.ElreVia.ImagePool {
    /// <summary>
    /// Factory for the global image pool object
    /// </summary>
    [TypeGuid("{56516889-7097-491c-888E-E9B59DC8F9A7}")]
    public class GlobalImagePoolObjectFactory : IObjectFactory {
        #region Implemented Members of IObjectFactory
        /// <summary>
        /// Get the controls for the wizard page to specify the name of the new object
        /// (has to be set in the dialog)</summary>
        public System.Windows.Forms.Control ObjectNameControl {
            get { return null; }
        }

        /// <summary>
        /// Large (32x32) icon for the object to be produced
        /// </summary>
        public Icon LargeIcon {
            // The small icon is reused, so both sizes show the same image.
            get { return SmallIcon; }
        }

        /// <summary>
        /// Description for the object to be produced
        /// </summary>
        public string Description {
            get { return Strings.GlobalImagePoolObject_Description; }
        }

        /// <summary>
        /// Usually "NamespaceGuid" of the object type if the object is standalone
        /// </summary>
        public Guid Namespace {
            get { return Guid.Empty; }
        }

        /// <summary>
        /// Create a new object with the specified name.
        /// This version of Create is only called if name is specified in batch mode.
        /// The method should also initialize the new object that there is a valid unique id
        /// if the new object is standalone
        /// </summary>
        /// <param name="stBatchArguments">An array of strings containing batch arguments.
        /// The arguments are array-wise, i.e. the first element belongs to the first command line argument etc.
        /// The count of arguments may differ from the count of parameters of the called function if the last
        /// arguments are optional.</param>
        /// <returns>The newly created object.</returns>
        /// <seealso cref="ObjectCreated"/>
        public IObject Create(string[] stBatchArguments) {
            // Batch arguments are ignored; batch creation produces the same empty pool.
            return Create();
        }

        /// <summary>
        /// Create a new object
        /// The method should also initialize the new object that there is a valid unique id
        /// if the new object is standalone
        /// </summary>
        /// <returns>The newly created object</returns>
        public IObject Create() {
            return new GlobalImagePoolObject();
        }

        /// <summary>
        /// Called after the object was created and embedded into the project structure.
        /// This method does not have to be implemented.
        /// </summary>
        /// <param name="nProjectHandle">Project handle for new object.</param>
        /// <param name="guidObject">Guid for new object.</param>
        /// <seealso cref="Create" />
        public void ObjectCreated(int nProjectHandle, Guid guidObject) {
        }

        /// <summary>
        /// Base name of the objects to be create, e.g. "Factory" or "Word".
        /// Should be unique. If there is only one object per project, return the
        /// exact name of the object.
        /// </summary>
        public string ObjectBaseName {
            // Since there is only one pool per project, this is the exact object name. It must
            // match the name accepted by GlobalImagePoolObject.CheckName.
            get { return "GlobalImagePool"; }
        }

        /// <summary>
        /// Type of the objects to be created.
        /// </summary>
        public Type ObjectType {
            get { return typeof(GlobalImagePoolObject); }
        }

        /// <summary>
        /// Name of the type of the object, e.g. "Factory", "Word", ...
        /// </summary>
        public string Name {
            get { return Strings.GlobalImagePoolObject_Name; }
        }

        /// <summary>
        /// All known embedded types (defined as class attribute)
        /// </summary>
        public Type[] EmbeddedObjectTypes {
            get { return null; }
        }

        /// <summary>
        /// Small (16x16) icon for the object to be created
        /// </summary>
        public Icon SmallIcon {
            get { return APEnvironment.Engine.ResourceManager.GetIcon(this.GetType(), "PELTELOR.ElreVia.ImagePool.Resources.GlobalImagePoolSmall.ico"); }
        }

        /// <summary>
        /// Get the page to specify the name of the new object [OPTIONAL] (must be set in the dialog - ObjectNameControl)
        /// </summary>
        public System.Windows.Forms.Control WizardPage {
            get { return null; }
        }

        /// <summary>
        /// Function called by object creation wizard for all parent object candidates to determine which classes of objects may be created with this parent object.
        /// </summary>
        /// <param name="parentObject">A parent object candidate.</param>
        /// <returns>The function returns true if the specified parent object is valid (and another wizard page with the choice of an object of class IObjectFactory.ObjectType is shown).
        /// If a class does not have a parent object and the function returns true at least once the object is created immediately.</returns>
        public bool AcceptsParentObject(IObject parentObject) {
            // Always false, so the pool can only be created at top level, never below a parent
            // object.
            return false;
        }
        #endregion
    }

}

namespace PELTELOR.ElreVia.ImagePool {
    /// <summary>
    /// Exception that is thrown if the user wants to delete the globalimagepool
    /// which isn't possible.
    /// </summary>
    internal class CannotRemoveGlobalImagePoolObjectException : ApplicationException {
        #region overrides
        /// <summary>
        /// We need a special exception message that tells the user why
        /// deleting this object is not possible.
        /// </summary>
        public override string Message {
            // Overriding Message supplies the user-facing text without passing it through a
            // constructor.
            get { return Strings.CannotRemoveGlobalImagePoolObject; }
        }
        #endregion
    }
}

namespace PELTELOR.ElreVia.ImagePool {
    /// <summary>
    /// Class managing a global bitmap pool for the project.
    /// BitmapReferences and metafiles are not longer supported (see 4.0 - Porting Info).
    /// </summary>
    [TypeGuid("{57857236-F3D0-46e7-8B94-05A396B9B25F}")]
    [StorageVersion("3.3.0.0")]
    public class BitmapPoolObjectObsolete : GenericObject2 {
        /// <summary>
        /// The stored bitmap pool
        /// </summary>
        [DefaultSerialization("BitmapPool")]
        [StorageVersion("3.3.0.0")]
        [DefaultDuplication(DuplicationMethod.Deep)]
        protected ArrayList _bitmapPool;

        /// <summary>
        /// Asks the object to update itself, e.g. for recalculating
        /// internal values. This function is called by the object manager
        /// just after loading the object.
        /// </summary>
        public override void AfterDeserialize() {
            base.AfterDeserialize();
            // Removal waits for the first ObjectLoaded event at which this object exists in the
            // object manager. Until then the handler stays attached.
            APEnvironment.ObjectMgr.ObjectLoaded += new ObjectEventHandler(ObjectMgr_ObjectLoaded);
        }

        /// <summary>
        /// 1. Createing hirarchical structures, 2. checks if this object is allow as a child of given parent object
        /// </summary>
        /// <param name="parentObject">A parent object candidate.</param>
        /// <param name="childObjects">Array of meta objects being potential embedded objects of this object.</param>
        /// <returns>Return zero if none of the specified child objects is a valid embedded object.</returns>
        public int CheckRelationships(IObject parentObject, IObject[] childObjects) {
            // Returning zero marks none of the candidate children as valid.
            return 0;
        }

        #region implemented Members (public) of IStandaloneObject
        ///<summary>
        /// If true, then renaming may be called
        ///</summary>
        public bool CanRename {
            get { return false; }
        }

        ///<summary>
        /// Is the object accepted as child object of the specified type?
        ///</summary>
        public bool AcceptsChildObject(Type childObjectType) {
            return false;
        }

        /// <summary>
        /// The namespace of the object.
        /// </summary>
        public Guid Namespace {
            // A new Guid is returned on every read, so two reads never compare equal.
            get { return Guid.NewGuid(); }
        }

        /// <summary>
        /// Called after the object was renamed so that the object may update its internal state.
        /// <seealso cref="CanRename"/>
        /// </summary>
        public void HandleRenamed() {
        }

        /// <summary>
        /// Returns the message describing the position of a position in the object.
        /// </summary>
        /// <param name="nPosition">Position in the document.</param>
        /// <returns>Description of the position (see above).</returns>
        public string GetPositionText(long nPosition) {
            return null;
        }
        #endregion

        #region implemented members (public) of IManagedObject
        private IMetaObject _mo;

        /// <summary>
        /// Gets or sets the associated meta object.
        /// </summary>
        public IMetaObject MetaObject {
            get { return _mo; }
            set { _mo = value; }
        }
        #endregion

        #region Implemented Members (public) of IStandaloneObject
        /// <summary>
        /// Checks, if a name would be valid for this object.
        /// </summary>
        /// <param name="stName">The name to check.</param>
        /// <returns>True, if the name is OK, false otherwise.</returns>
        public bool CheckName(string stName) {
            // No name is ever accepted, so the object cannot be given a name through this check.
            return false;
        }
        #endregion

        #region implemented members (public) of IGenericObject
        /// <summary>
        /// Gets the object's embedded objects.
        /// </summary>
        public IEmbeddedObject[] EmbeddedObjects {
            get { return null; }
        }
        #endregion

        #region implemented members (public) of IStandaloneObject
        /// <summary>
        /// May return a unique id generator for the object.
        /// </summary>
        public IUniqueIdGenerator UniqueIdGenerator {
            get { return null; }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Gets a string of the object's content.
        /// This function is called from the search algorithm to determine where a
        /// string is located in an object. The algorithm calls
        /// this method repeatedly until it returns null
        /// or the parameter nLength is not greater than zero.
        /// To avoid losing occurrences of the search string this function should not just
        /// return one line at a call but a "window" of several lines
        /// (sufficiently bigger than the length of the search string).
        /// </summary>
        /// <param name="nPosition">Position to start searching.</param>
        /// <param name="nLength">[IN] Length of search string in characters.[OUT]
        /// Length of string returned. May be GT numberofcharacters if bWord is true.</param>
        /// <param name="bWord">[IN] True if whole word should be searched.[OUT] Length returned
        /// in nLength is greater than length of search string if bWord is true.</param>
        /// <returns>String to search for pattern or null if end of object is reached.
        /// If not null <em>nPosition</em> must be changed to the position of the string returned by this method.
        /// (The first call is always made with with <em>nPosition</em> = 0).
        /// If the outputted nLength is greater than the length of the whole string, the search algorithm calls
        /// this method again and again until the calculated length nLastLength is greater or equal to nLength or nPosition is at the end of the object.
        /// </returns>
        public string GetContentString(ref long nPosition, ref int nLength, bool bWord) {
            return null;
        }
        #endregion

        #region Implemented Members (public) of IManagedObject
        /// <summary>
        /// Is the object accepted as child object of the specified parent?
        /// </summary>
        public bool AcceptsParentObject(IObject parentObject) {
            // No parent is ever accepted, so the object cannot be created or moved under another
            // object.
            return false;
        }
        #endregion

        /// <summary>
        /// Called when the object manager has finished loading an object
        /// </summary>
        /// <param name="sender">ObjectManager</param>
        /// <param name="e">ObjectEventArgs</param>
        private void ObjectMgr_ObjectLoaded(object sender, ObjectEventArgs e) {
            //remove obsolete bitmapreferences object
            if (APEnvironment.ObjectMgr.ExistsObject(_mo.ProjectHandle, _mo.ObjectGuid)) {
                // The handler is detached before removal, so it runs at most once per successful
                // removal. A new delegate for the same method and target compares equal, so the
                // unsubscribe works.
                APEnvironment.ObjectMgr.ObjectLoaded -= new ObjectEventHandler(ObjectMgr_ObjectLoaded);
                // The legacy bitmap pool is deleted on load, and its _bitmapPool content is not
                // carried over by this code.
                APEnvironment.ObjectMgr.RemoveObject(_mo.ProjectHandle, _mo.ObjectGuid);
            }
        }
    }
}
