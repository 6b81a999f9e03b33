using System;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>
    /// Summary description for Relationships.
    /// </summary>
    abstract class Relationships
    {
        /// <summary>
        /// Indicates that child objects should be able to assigned to the
        /// ImagePool plug-in.
        /// </summary>
        public static bool AcceptsChildObject(Type childObjectType)
        {
            return true;
        }

        /// <summary>
        /// Indicates that a parent object is allowed, that a ImagePool can be inserted directly.
        /// </summary>
        public static bool AcceptsParentObject(IObject parentObject)
        {
            // A pool without a parent, at project level, is always accepted.
            if (null == parentObject)
                return true;

            return ReflectionHelper.CheckImplementsInterface(parentObject, typeof(IApplicationObject).FullName);
        }

        /// <summary>
        /// Indicates relationship issues on the specified object.
        /// </summary>
        public static int CheckRelationships(IObject parentObject, IObject[] childObjects)
        {
            // Parent Dependencies.
            if (null != parentObject)
            {
                if (ReflectionHelper.CheckImplementsInterface(parentObject, typeof(IApplicationObject).FullName))
                    return StatusCodes.S_OK;
            }
            // no parent object, no object assignment
            else
            {
                return StatusCodes.S_OK;
            }

            // Any parent that is not an application is rejected with -1.
            return -1;
        }
    }
}
