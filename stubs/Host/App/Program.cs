// The stand-in environment's program: without actions it opens its main window; with
// `PROJECT --do "ACTION"...` it runs the actions in order, prints their results and exits.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Host
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string stProject = null;
            var actions = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--do" && i + 1 < args.Length)
                    actions.Add(args[++i]);
                else
                    stProject = args[i];
            }
            HostServices.Start(HostServices.FindPlugIns());
            var runner = new Actions(stProject);
            if (actions.Count == 0)
            {
                Application.EnableVisualStyles();
                var window = new MainWindow(runner, stProject);
                HostServices.MainForm = window;
                Application.Run(window);
                HostServices.Engine.RaiseExiting();
                return 0;
            }
            int nFailed = 0;
            foreach (string stAction in actions)
            {
                HostServices.Out("> " + stAction);
                if (!runner.Run(stAction))
                    nFailed++;
            }
            HostServices.Engine.RaiseExiting();
            return nFailed == 0 ? 0 : 1;
        }
    }
}
