/*
 * Makes the members inherited from DefaultUniqueIdGenerator callable through IUniqueIdGenerator by
 * explicit implementations that each forward to the inherited method of the same name, passing
 * arguments and results through unchanged.
 */
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>
    /// LocalUniqueIdGenerator
    /// </summary>
    class LocalUniqueIdGenerator : DefaultUniqueIdGenerator, IUniqueIdGenerator
    {
        #region IUniqueIdGenerator Members

        /// <summary>
        /// IUniqueIdGenerator.Reset
        /// </summary>
        void IUniqueIdGenerator.Reset()
        {
            Reset();
        }

        /// <summary>
        /// The inherited GetNext decides whether the returned id is marked as used, according to
        /// bMarkAsUsed.
        /// </summary>
        long IUniqueIdGenerator.GetNext(bool bMarkAsUsed)
        {
            return GetNext(bMarkAsUsed);
        }

        void IUniqueIdGenerator.Use(long nId)
        {
            Use(nId);
        }

        bool IUniqueIdGenerator.IsUsed(long nId)
        {
            return IsUsed(nId);
        }

        void IUniqueIdGenerator.RestoreFromString(string st)
        {
            RestoreFromString(st);
        }

        /// <summary>
        /// The string format is defined by the inherited StoreToString and read back by
        /// RestoreFromString.
        /// </summary>
        string IUniqueIdGenerator.StoreToString()
        {
            return StoreToString();
        }

        #endregion
    }
}
