// The stand-in environment's batch action that copies an object of another project into the
// primary project, as the environment's copy between projects does.
using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.Host
{
    public partial class Actions
    {
        /// <summary>import OTHERPROJECT NAME: opens OTHERPROJECT beside the primary project, copies (or merges) object NAME in, closes OTHERPROJECT.</summary>
        [HostAction("import")]
        void Import(string[] args)
        {
            IProject target = Primary;
            IProject source = HostServices.ObjectManager.OpenProject(args[0], ProjectAttributes.None);
            try
            {
                Guid guid = HostServices.ObjectManager.Import(source.Handle, FindObject(args[1], source), target.Handle);
                HostServices.Out("imported " + args[1] + " from " + source.Path + " as " + HostServices.ObjectManager.GetFullName(target.Handle, guid));
            }
            finally
            {
                source.Close();
            }
        }
    }
}
