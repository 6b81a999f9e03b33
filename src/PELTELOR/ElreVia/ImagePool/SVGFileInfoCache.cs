using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Rendering;

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>
    /// Caches the SVG base profile per file reference path, case-insensitively. Exactly one
    /// instance may exist.
    /// </summary>
    [TypeGuid("{4002C1CE-67BE-4917-AD62-A39F26A570CD}")]
    [SystemInterface("PELTELOR.ElreVia.ImagePool.ISVGFileInfoCache")]
    public class SVGFileInfoCache : ISVGFileInfoCache, ISystemInstanceRequiresInitialization
    {
        private static SVGFileInfoCache s_singleton;
        private readonly Dictionary<string, SVGProfileType> _dictPath2SVGProfile = new Dictionary<string, SVGProfileType>(StringComparer.OrdinalIgnoreCase);

        public SVGFileInfoCache()
        {
            if (s_singleton != null)
            {
                throw new InvalidOperationException("Only one instance of SVGBaseProfileCache allowed");
            }
            s_singleton = this;
        }

        /// <summary>
        /// Register the event handlers.
        /// </summary>
        public void OnAllSystemInstancesAvailable()
        {
            APEnvironment.Engine.FileReferenceManager.FileReferenceDataChanged += OnFileReferenceChanged;
            APEnvironment.Engine.Projects.BeforePrimaryProjectSwitched += OnBeforePrimaryProjectSwitched;
            APEnvironment.ObjectMgr.ObjectModified += OnObjectModified;
        }

        internal static SVGFileInfoCache Singleton
        {
            get { return s_singleton; }
        }

        /// <summary>
        /// Clear the cache
        /// must be called if
        /// - a FileReference changes
        /// - project is switched (FileReference)
        /// - ImagePoolObject.Changed
        /// If a new method is implemented, this method
        /// should be called as well.
        /// </summary>
        private void ClearCache()
        {
            _dictPath2SVGProfile.Clear();
        }

        /// <summary>
        /// PathForCache returns a unique (!) path for a FileReference
        /// This is done by converting a relative path into an absolute
        /// path, or by concatenating path and stream data for an embedded
        /// FileReference
        /// </summary>
        /// <param name="fr">FileReference to check</param>
        /// <returns>unique identifier for the specified FileReference</returns>
        private string PathForCache(IFileReference fr)
        {
            if (fr is null)
            {
                throw new ArgumentNullException(nameof(fr));
            }

            return fr.RelativePath; //just RelativePath must be unique for now
        }
        /// <summary>
        /// DeriveSVGProfileType returns the SVG base profile type. If FileReference is
        /// not a valid SVG file, SVGUnknown is returned.
        /// </summary>
        /// <param name="fileRefImg">the FileReference to check</param>
        /// <returns>SVGProfileType for the FileReference or SVGUnknown</returns>
        public SVGProfileType DeriveSVGProfileType(IFileReference fileRefImg)
        {
            if (fileRefImg is null)
            {
                throw new System.ArgumentNullException("fileRefImg");
            }

            SVGProfileType profile;
            // Only a missing entry triggers reading the file data. Unknown results are cached as
            // well, so invalid files are not re-read until the cache is cleared.
            if (!_dictPath2SVGProfile.TryGetValue(PathForCache(fileRefImg), out profile))
            {
                profile = DeriveSVGProfileTypeFromFileReference(fileRefImg);
                _dictPath2SVGProfile.Add(PathForCache(fileRefImg), profile);
            }
            return profile;
        }

        /// <summary>
        /// ContainsEndTag looks in string st, if a given endTag i.e. '>'
        /// is contained
        /// </summary>
        /// <param name="st">String to look for the endTag</param>
        /// <param name="startIndex">startIndex in st</param>
        /// <param name="quoted">
        /// Start quoted state, if while parsing are in quotes
        /// often, this will not be the case at first call.
        /// End quoted state if quotes are still open</param>
        /// <param name="endIndex">position of the endTag</param>
        /// <returns>true if endTag was found</returns>
        private static bool ContainsEndTag(string st, int startIndex, ref bool quoted, out int endIndex)
        {
            // A '"' toggles the quoted state, and a '>' inside quotes is skipped. The quoted state
            // carries over between lines through the ref parameter.
            for (int i = startIndex; i < st.Length; ++i)
            {
                if (st[i] == '\"')
                {
                    quoted = !quoted;
                    continue;
                }

                if (st[i] == '>')
                {
                    if (!quoted)
                    {
                        endIndex = i;
                        return true;
                    }
                    //if quoted - skip the endTag - i.e. continue
                }
            }
            endIndex = -1;
            return false;
        }

        /// <summary>
        /// DeriveSVGProfileType returns the SVG base profile type. If the
        /// inputstring does not contain a valid SVG Root Tag, SVGUnknown
        /// is returned.
        /// 
        /// rootTagOnly is assumed to contain a format like
        ///
        /// <svg width="100%" baseProfile="tiny" height="100%" ...
        /// (beginning with a space allowed after the opening angle bracket '<'
        /// that is considered as svg tag)
        ///
        /// The closing bracket '>' is often, however not necessarily included.
        ///
        /// </summary>
        /// <param name="rootTagOnly">The rootTag itself without any content</param>
        /// <returns>SVGProfileType for input or SVGUnknown if input is not valid</returns>
        private static SVGProfileType DeriveSVGProfileTypeFromRootTag(string rootTagOnly)
        {
            Debug.Assert(rootTagOnly != null, "rootTagOnly != null");

            // A missing baseProfile counts as full. Only a value starting with "tiny" right after
            // the first quote following '=' yields SVGTiny; the match is case-sensitive.
            int startPos = rootTagOnly.IndexOf("baseProfile");
            if (startPos == -1)
            {
                return SVGProfileType.SVGFull;  // "baseProfile" not found, so not tiny
            }

            startPos = rootTagOnly.IndexOf('=', startPos);
            if (startPos == -1)
            {
                return SVGProfileType.SVGUnknown; //"ill formed Tag: baseProfile without ="
            }

            startPos = rootTagOnly.IndexOf("\"", startPos);
            if (startPos == -1)
            {
                return SVGProfileType.SVGUnknown; //"ill formed Tag: baseProfile=\"\"
            }

            // Example: baseProfile="tiny" gives SVGTiny; baseProfile="basic" gives SVGFull.
            if (rootTagOnly.Substring(startPos + 1).StartsWith("tiny"))
            {
                return SVGProfileType.SVGTiny;
            }

            return SVGProfileType.SVGFull;  // "baseProfile" not tiny
        }

        /// <summary>
        /// DeriveSVGProfileType returns the SVG base profile type. If the
        /// inputstream does not contain a valid SVG Root Tag, SVGUnknown
        /// is returned. It is assumed that the stream starts right at the
        /// beginning of the SVG file in question
        /// </summary>
        /// <param name="stream">stream referring to the SVG file</param>
        /// <returns>SVGProfileType for stream or SVGUnknown</returns>
        private static SVGProfileType DeriveSVGProfileTypeFromStream(Stream stream)
        {
            Debug.Assert(stream != null, "stream != null");

            // Any read or parse error maps to SVGUnknown. Disposing the StreamReader also closes
            // the stream.
            try // do not disturb caller: f.i. GetRenderPictureStream() expects exception to flag ETM_DARKICON
            {
                using (StreamReader sr = new StreamReader(stream))
                {
                    string st;
                    int startIndex;

                    while (true)
                    {
                        st = sr.ReadLine();
                        if (st is null)
                            return SVGProfileType.SVGUnknown; // EOF

                        // The first line containing "<svg" is taken as the root tag start; this
                        // also matches "<svgx".
                        startIndex = st.IndexOf("<svg");
                        if (startIndex != -1)
                            break; 
                    }

                    Debug.Assert(st != null && startIndex != -1, "st != null && startIndex != -1");
                    // after characters that are like "svg" ("svgx" is a commonly misused variant)
                    // we assume an SVG root Tag at this point, now get a complete rootTag string
                    LStringBuilder root = new LStringBuilder();
                    int endIndex;
                    // Lines are accumulated until an unquoted '>' is found. After the first line,
                    // scanning starts at index 0. Reaching EOF first gives SVGUnknown.
                    for ( bool quoted = false; !ContainsEndTag(st, startIndex , ref quoted, out endIndex); startIndex = 0)
                    {
                        root.Append(st.Substring(startIndex, st.Length - startIndex)); //Copy from startIndex to Length
                        st = sr.ReadLine();
                        if (st is null)
                            return SVGProfileType.SVGUnknown; // EOF
                    }

                    // Appends up to and including the closing '>'.
                    root.Append(st, startIndex, endIndex - startIndex + 1); //Append startIndex to endTag position
                    return DeriveSVGProfileTypeFromRootTag(root.ToString());
                }
            }
            catch
            {
                return SVGProfileType.SVGUnknown;
            }
        }

        /// <summary>
        /// DeriveSVGProfileType returns the SVG base profile type. If the
        /// FileReference does not refer to a valid SVG Root Tag, SVGUnknown
        /// is returned.
        /// </summary>
        /// <param name="fileRefImg">FileReference to check</param>
        /// <returns>SVGBaseProfile for FileReference</returns>
        private static SVGProfileType DeriveSVGProfileTypeFromFileReference(IFileReference fileRefImg)
        {
            return DeriveSVGProfileTypeFromStream(new ChunkedMemoryStream(fileRefImg.GetPhysicalData()));
        }

        private void OnObjectModified(object sender, ObjectModifiedEventArgs e)
        {
            // Any modification of an image pool object clears the whole cache.
            if (typeof(IImagePoolObject).IsAssignableFrom(APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, e.ObjectGuid).ObjectType))
            {
                ClearCache();
            }
        }

        private void OnBeforePrimaryProjectSwitched(IProject oldProject, IProject newProject)
        {
            ClearCache();
        }

        private void OnFileReferenceChanged(object sender, FileReferenceEventArgs e)
        {
            // A changed file reference removes only its own entry. PathForCache throws if
            // e.FileReference is null.
            _dictPath2SVGProfile.Remove(PathForCache(e.FileReference));
        }
    }
}
