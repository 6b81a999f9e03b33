/*
 * Describes the image system folder to the options framework. It is a visible, editable folder
 * under the Packages option root that accepts several directories. Its default directory is ".\",
 * and it has no category and no environment variable. Its Guid is read from the class's TypeGuid
 * attribute.
 */
using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.ImagePool
{
    [TypeGuid("{5CE3DA45-DB07-42e7-A21C-A00FFF4ED8F6}")]
    public class ImageSystemFolder : ISystemFolder
    {
        public static Guid Guid
        {
            get
            {
                // Uses reflection on every read. Index 0 requires the TypeGuid attribute to be
                // present on the class.
                return ((TypeGuidAttribute)typeof(ImageSystemFolder).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0]).Guid;
            }
        }

        #region ISystemFolder Members

        // ISystemFolder Members
        public Guid Category
        {
            get { return Guid.Empty; }
        }

        public bool MultipleDirectories
        {
            get { return true; }
        }

        public OptionRoot OptionRoot
        {
            get { return OptionRoot.Packages; }
        }

        public string EnvironmentVariable
        {
            get { return null; }
        }

        public string Name
        {
            get { return Strings.ImageSystemFolder_Name; }
        }

        public string Description
        {
            get { return Strings.ImageSystemFolder_Description; }
        }

        public bool Visible
        {
            get { return true; }
        }

        public bool Editable
        {
            get { return true; }
        }

        public String[] DefaultDirectories
        {
            get { return new String[] { @".\" }; }
        }

        /// <summary>
        /// Any directory is accepted with no action taken.
        /// </summary>
        public void AcceptDirectory(String stDirectory)
        {
        }
        #endregion
    }
}
