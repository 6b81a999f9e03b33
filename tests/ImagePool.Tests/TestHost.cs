using System;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Host;
using PELTELOR.ElreVia.ImagePool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImagePool.Tests
{
    /// <summary>
    /// Starts the stand-in environment once with the plug-in, and runs its batch actions on a
    /// project in a fresh folder, as Host.exe does.
    /// </summary>
    public class TestHost
    {
        private static readonly object s_lock = new object();
        private static bool s_bStarted;

        public TestHost()
        {
            lock (s_lock)
            {
                if (!s_bStarted)
                {
                    HostServices.Start(new[] { typeof(ImagePoolObject).Assembly });
                    s_bStarted = true;
                }
            }
            foreach (var project in HostServices.ObjectManager.Projects)
                project.Close();
            Folder = Path.Combine(Path.GetTempPath(), "ImagePoolTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Actions = new Actions(Path.Combine(Folder, "demo.project"));
        }

        public string Folder { get; }
        public Actions Actions { get; }

        /// <summary>Runs the actions in order and returns what they printed.</summary>
        public string Run(params string[] actions)
        {
            var output = new StringWriter();
            TextWriter previous = HostServices.Output;
            HostServices.Output = output;
            try
            {
                foreach (string stAction in actions)
                    Actions.Run(stAction);
            }
            finally
            {
                HostServices.Output = previous;
            }
            return output.ToString();
        }

        /// <summary>A file in the test folder with the given bytes.</summary>
        public string File(string stName, byte[] data)
        {
            string stPath = Path.Combine(Folder, stName);
            Directory.CreateDirectory(Path.GetDirectoryName(stPath));
            System.IO.File.WriteAllBytes(stPath, data);
            return stPath;
        }
    }
}
