// The stand-in environment's revision control selection: `rcs-verify ACTION NAMES...` runs every
// registered selection verification hook on the primary project's virtual project and prints what
// the hooks request.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.RevisionControlHooks;

namespace PELTELOR.ElreVia.Host
{
    public partial class Actions
    {
        /// <summary>
        /// rcs-verify commit|update|merge|update-failed NAME...: each NAME is [+|-|=]FULLNAME[:modified|:added|:deleted]...[@REVISION]:
        /// '+' (default) the user selects the node, '-' deselects it, '=' only gives its flags; nodes
        /// not named are unmodified at revision 1, added ones have no base revision. A deleted name
        /// that is not in the project is a deleted embedded file named by its FileID.
        /// </summary>
        [HostAction("rcs-verify")]
        void RcsVerify(string[] args)
        {
            var actions = new[] { "commit", "update", "merge", "update-failed" };
            int nAction = Array.IndexOf(actions, args[0]);
            if (nAction < 0)
                throw new ArgumentException("Unknown action " + args[0]);
            var project = new RcsVirtualProject(Primary);
            var verification = new RcsSelectionVerificationArgs(new[] { RcsSelectionVerificationAction.VerifyCommit, RcsSelectionVerificationAction.VerifyUpdate,
                RcsSelectionVerificationAction.VerifyMerge, RcsSelectionVerificationAction.VerifyUpdateFailed }[nAction], project);
            foreach (string stName in args.Skip(1))
            {
                Match match = Regex.Match(stName, @"^([+=-]?)(.+?)((?::(?:modified|added|deleted))*)(?:@(\w+))?$");
                string stFlags = match.Groups[3].Value;
                RcsNode node = project.Find(match.Groups[2].Value);
                if (node == null && stFlags.Contains(":deleted"))
                    node = project.AddDeleted(match.Groups[2].Value, new EmbeddedFileObject());
                if (node == null)
                    throw new ArgumentException("No object " + match.Groups[2].Value);
                node.HasModifiedContent |= stFlags.Contains(":modified");
                if (stFlags.Contains(":added"))
                {
                    node.IsAdded = true;
                    node.BaseObject = null;
                    node.BaseRevisionID = null;
                }
                if (stFlags.Contains(":deleted"))
                {
                    node.IsDeleted = true;
                    node.Object = null;
                }
                if (match.Groups[4].Success)
                    node.BaseRevisionID = match.Groups[4].Value;
                if (match.Groups[1].Value == "-")
                    verification.DeSelect.Add(node);
                else if (match.Groups[1].Value != "=")
                    verification.Select.Add(node);
            }
            foreach (IRcsSelectionVerificationHook hook in ComponentManager.Singleton.CreateAll<IRcsSelectionVerificationHook>())
                hook.VerifySelection(verification);
            foreach (RcsRequest request in verification.Requests)
                HostServices.Out((request.Select ? "select " : "deselect ") + request.Necessary.Name + " for " + request.Causing.Name
                    + (request.Url != null || request.RevisionId != null ? " (url " + request.Url + ", revision " + request.RevisionId + ")" : "") + ": " + request.Reason);
            HostServices.Out(verification.Requests.Count + " requests");
        }
    }
}
