/*
 * Exposes compiler version checks as static boolean properties, each asking
 * APEnvironment.CompilerVersionMgr whether the active compiler version is at least a given
 * four-part version. Nothing is cached, so every read asks the manager again and follows whatever
 * version it reports at that moment. Most properties are a single lower-bound test, and two are
 * built from other properties here.
 */
using PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.ImagePool
{
    public static class CompilerVersions
    {
        public static bool GE_V33_0_20
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 3, 0, 20); }
        }
        public static bool GE_V33_1_20
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 3, 1, 20); }
        }
        public static bool V33_1_40_ACTIVE
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 3, 1, 40) && !GE_V33_2_0 || GE_V34; }
        }

        public static bool GE_V33_2_0
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 3, 2, 0); }
        }

        public static bool GE_V34
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 0, 0); }
        }

        public static bool GE_V34_1
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 1, 0); }
        }

        public static bool GE_V34_3
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 3, 0); }
        }

        public static bool GE_V35_3
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 3, 0); }
        }

        public static bool GE_V35_4
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 4, 0); }
        }

        public static bool GE_V35_5
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 5, 0); }
        }

        public static bool GE_V35_6
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 6, 0); }
        }

        public static bool GE_V35_7
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 7, 0); }
        }

        public static bool GE_V35_8
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 8, 0); }
        }

        /// <summary>
        /// From here down the checks are internal, so only code in this assembly can use them.
        /// </summary>
        internal static bool GE_V35_9
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 9, 0); }
        }

        /// <summary>
        /// Upper-bound check built as the negation of GE_V35_10, so for any reported version
        /// exactly one of the two is true.
        /// </summary>
        internal static bool LT_V35_10
        {
            get { return !GE_V35_10; }
        }

        internal static bool GE_V35_10
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 10, 0); }
        }

        internal static bool GE_V35_11_40
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 11, 40); }
        }


        internal static bool GE_V35_16
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 16, 0); }
        }

        internal static bool GE_V35_16_30
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 16, 30); }
        }

        internal static bool GE_V35_17
        {
            get { return APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 17, 0); }
        }
    }
}
