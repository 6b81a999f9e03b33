// Stand-in of the environment's project archive: `archive-save FILE` writes the project file and
// the items of every archive category selected by default into a zip; `archive-extract FILE DIR
// ANSWER` writes them back, answering the categories' prompts as ANSWER says. `add-image` adds an
// item with a linked, embedded or frozen file to a pool, as the pool editor does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ImagePool;
using PELTELOR.ElreVia.ProjectArchive;

namespace PELTELOR.ElreVia.Host
{
    public partial class Actions
    {
        /// <summary>The zip entry of the project file; each category's items are under "{category TypeGuid}/".</summary>
        private const string PROJECT_ENTRY = "project/";

        /// <summary>add-image POOL ID FILE [link|embed|freeze]: a new item of the pool whose file is linked (default), embedded, or embedded and frozen.</summary>
        [HostAction("add-image")]
        void AddImage(string[] args)
        {
            IProject project = Primary;
            Guid poolGuid = FindObject(args[0]);
            IMetaObject mo = HostServices.ObjectManager.GetObjectToModify(project.Handle, poolGuid);
            var pool = (IImagePoolObject2)mo.Object;
            IImagePoolItem2 item = pool.CreateItem();
            item.ID = args[1];
            IFileReference fileReference = HostServices.Engine.FileReferenceManager.CreateExternalFile(args[2], project.Handle, poolGuid);
            if (fileReference == null)
                throw new FileNotFoundException("No file " + args[2]);
            string stMode = args.Length > 3 ? args[3] : "link";
            if (stMode == "embed")
                fileReference.Embedded = true;
            else if (stMode == "freeze")
                fileReference.Freeze();
            else if (stMode != "link")
                throw new ArgumentException("Unknown link type " + stMode);
            item.FileID = fileReference.FileId;
            pool.Add(item);
            HostServices.ObjectManager.SetObject(mo, true);
            HostServices.Out("added image " + item.ID + " | " + item.FileID + " | " + stMode);
        }

        [HostAction("archive-save")]
        void ArchiveSave(string[] args)
        {
            var project = (ProjectData)Primary;
            string stProjectFile = HostServices.LocalPath(project.Path);
            HostServices.ObjectManager.SaveProject(project, stProjectFile);
            using (var zip = new ZipArchive(File.Create(args[0]), ZipArchiveMode.Create))
            {
                WriteEntry(zip, PROJECT_ENTRY + Path.GetFileName(stProjectFile), File.ReadAllBytes(stProjectFile));
                foreach (IProjectArchiveCategory category in ComponentManager.Singleton.CreateAll<IProjectArchiveCategory>().Where(c => c.SelectByDefault))
                {
                    foreach (string stItemId in category.GetArchiveItemIds(project.Handle).ToList())
                    {
                        var data = new MemoryStream();
                        category.SaveArchiveItem(project.Handle, stItemId, data);
                        WriteEntry(zip, TypeGuidAttribute.Of(category.GetType()) + "/" + stItemId, data.ToArray());
                        HostServices.Out("stored " + category.Name + ": " + category.GetArchiveItemDisplayName(stItemId) + " (" + data.Length + " bytes)");
                    }
                }
            }
            HostServices.Out("saved archive " + args[0]);
        }

        private static void WriteEntry(ZipArchive zip, string stName, byte[] data)
        {
            using (Stream stream = zip.CreateEntry(stName).Open())
                stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// archive-extract FILE DIR ANSWER: closes the primary project, writes the archived project
        /// file into DIR, extracts each category's items, lets stateful categories finish, then
        /// opens the extracted project. ANSWER: see <see cref="ArchiveNotifyHandler"/>.
        /// </summary>
        [HostAction("archive-extract")]
        void ArchiveExtract(string[] args)
        {
            var handler = new ArchiveNotifyHandler(args.Length > 2 ? args[2] : string.Empty);
            if (HostServices.ObjectManager.PrimaryProject != null)
                Close(args);
            using (var zip = new ZipArchive(File.OpenRead(args[0]), ZipArchiveMode.Read))
            {
                ZipArchiveEntry projectEntry = zip.Entries.First(e => e.FullName.StartsWith(PROJECT_ENTRY));
                Directory.CreateDirectory(args[1]);
                string stProjectFile = Path.GetFullPath(Path.Combine(args[1], projectEntry.Name));
                using (Stream input = projectEntry.Open())
                using (FileStream output = File.Create(stProjectFile))
                    input.CopyTo(output);
                HostServices.Out("extracted project " + stProjectFile);
                bool bCancelled = false;
                foreach (var group in zip.Entries.Where(e => e != projectEntry).GroupBy(e => e.FullName.Substring(0, e.FullName.IndexOf('/'))))
                {
                    var category = (IProjectArchiveCategory)ComponentManager.Singleton.CreateInstance(new Guid(group.Key));
                    var itemIds = new List<string>();
                    foreach (ZipArchiveEntry entry in group)
                    {
                        string stItemId = entry.FullName.Substring(group.Key.Length + 1);
                        string stDisplay = category.Name + ": " + category.GetArchiveItemDisplayName(stItemId);
                        itemIds.Add(stItemId);
                        handler.Skipped = false;
                        try
                        {
                            using (Stream stream = entry.Open())
                                bCancelled = !category.ExtractArchiveItem(stProjectFile, stItemId, stream, handler);
                            HostServices.Out((bCancelled ? "cancelled at " : handler.Skipped ? "skipped " : "extracted ") + stDisplay);
                        }
                        catch (Exception ex)
                        {
                            HostServices.Report("extracting " + stDisplay, ex);
                        }
                        if (bCancelled)
                            break;
                    }
                    if (bCancelled)
                        break;
                    (category as IProjectArchiveCategoryStateful)?.FinishArchiveItems(stProjectFile, itemIds.ToArray());
                }
                if (!bCancelled)
                    HostServices.Out("opened " + HostServices.ObjectManager.OpenProject(stProjectFile, ProjectAttributes.Primary).Path);
            }
        }

        /// <summary>
        /// Answers the archive's prompts as the words of ANSWER (separated by ',') say: relative or
        /// absolute for an absolute image path (default absolute), overwrite or skip for an existing
        /// file (default overwrite); cancel answers the prompts that no other word answers.
        /// </summary>
        class ArchiveNotifyHandler : IExtractProjectArchiveNotifyHandler3
        {
            private readonly PromptOverwriteResult _absolutePath;
            private readonly PromptOverwriteResult _existingFile;

            public ArchiveNotifyHandler(string stAnswer)
            {
                string[] words = stAnswer.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                string stUnknown = words.FirstOrDefault(w => !new[] { "relative", "absolute", "overwrite", "skip", "cancel" }.Contains(w));
                if (stUnknown != null)
                    throw new ArgumentException("Unknown answer " + stUnknown);
                bool bCancel = words.Contains("cancel");
                _absolutePath = words.Contains("relative") ? PromptOverwriteResult.RelativePath
                    : words.Contains("absolute") || !bCancel ? PromptOverwriteResult.AbsolutePath : PromptOverwriteResult.Cancel;
                _existingFile = words.Contains("skip") ? PromptOverwriteResult.Skip
                    : words.Contains("overwrite") || !bCancel ? PromptOverwriteResult.Overwrite : PromptOverwriteResult.Cancel;
            }

            /// <summary>Whether the last existing file was skipped.</summary>
            public bool Skipped { get; set; }

            public PromptOverwriteResult PromptOverwrite(string stPath, string stMessage)
            {
                HostServices.Out("prompt: " + stPath + " exists: " + _existingFile);
                Skipped = _existingFile == PromptOverwriteResult.Skip;
                return _existingFile;
            }

            public PromptOverwriteResult PromptAbsolutePath(string stPath)
            {
                HostServices.Out("prompt: absolute path " + stPath + ": " + _absolutePath);
                return _absolutePath;
            }
        }
    }
}
