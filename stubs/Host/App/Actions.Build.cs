// The stand-in environment's compiler step: it asks every object of the primary project that
// offers a language model for it, stores and prints each model; the objects' messages go to the
// message storage, which prints them.
using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.Host
{
    public partial class Actions
    {
        [HostAction("build")]
        void Build(string[] args)
        {
            IProject project = Primary;
            foreach (Guid guid in HostServices.ObjectManager.GetAllObjects(project.Handle))
            {
                var provider = HostServices.ObjectManager.GetObjectToRead(project.Handle, guid).Object as ILanguageModelProvider;
                if (provider == null)
                    continue;
                string stName = HostServices.ObjectManager.GetFullName(project.Handle, guid);
                string stModel;
                try
                {
                    stModel = provider.GetLanguageModel();
                }
                catch (Exception ex)
                {
                    HostServices.Report("language model of " + stName, ex);
                    continue;
                }
                if (stModel == null)
                {
                    HostServices.Out(stName + ": no language model");
                    continue;
                }
                HostServices.LanguageModels.Store(project.Handle, guid, stName, stModel);
                HostServices.Out("language model of " + stName + ":");
                HostServices.Out(stModel.TrimEnd('\n'));
            }
        }
    }
}
