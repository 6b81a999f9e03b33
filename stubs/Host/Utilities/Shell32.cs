// Stand-in of the environment's wrapper of the Windows shell: the file properties sheet becomes a
// plain box with the file's name, size and times.
using System;
using System.IO;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.PInvoke
{
    public static class Shell32
    {
        public enum SHOP : uint { FILEPATH = 2 }

        public static bool SHObjectProperties(IntPtr hwnd, uint shopObjectType, string pszObjectName, string pszPropertyPage)
        {
            var info = new FileInfo(Host.HostServices.LocalPath(pszObjectName));
            if (!info.Exists)
                return false;
            MessageBox.Show(Control.FromHandle(hwnd), string.Format("{0}\n\nSize: {1} bytes\nCreated: {2}\nModified: {3}",
                info.FullName, info.Length, info.CreationTime, info.LastWriteTime), info.Name);
            return true;
        }
    }
}
