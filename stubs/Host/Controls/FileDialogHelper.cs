// Part of the stand-in of the environment's controls library: remembers, per session guid and
// for the life of the process, the folder and filter a file dialog was left with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Common
{
    public static class FileDialogHelper
    {
        private static readonly Dictionary<Guid, Tuple<string, int>> s_states = new Dictionary<Guid, Tuple<string, int>>();

        public static void StoreState(FileDialog dialog, Guid sessionGuid)
        {
            string stFolder = dialog.InitialDirectory;
            if (!string.IsNullOrEmpty(dialog.FileName))
            {
                stFolder = Path.GetDirectoryName(dialog.FileName);
            }
            lock (s_states)
            {
                s_states[sessionGuid] = Tuple.Create(stFolder, dialog.FilterIndex);
            }
        }

        public static void RestoreState(FileDialog dialog, Guid sessionGuid)
        {
            Tuple<string, int> state;
            lock (s_states)
            {
                if (!s_states.TryGetValue(sessionGuid, out state))
                {
                    return;
                }
            }
            dialog.InitialDirectory = state.Item1;
            dialog.FilterIndex = state.Item2;
        }
    }
}
