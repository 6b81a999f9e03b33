// The stand-in environment's SVG actions: render an SVG file through the vector image conversion
// service that a plug-in registers, and ask the SVG file info cache for a file's profile, as other
// editors of the environment do.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.ImagePool;

namespace PELTELOR.ElreVia.Host
{
    public partial class Actions
    {
        /// <summary>
        /// render-svg FILE W H OUT.png [keep] [stream]: W H of 0 0 is the drawing's intrinsic size;
        /// `keep` keeps its aspect ratio; `stream` hands the service the file's content as a stream.
        /// </summary>
        [HostAction("render-svg")]
        void RenderSvg(string[] args)
        {
            IVectorbasedImageConversionService service = ComponentManager.Singleton.CreateAll<IVectorbasedImageConversionService>().FirstOrDefault();
            if (service == null)
                throw new InvalidOperationException("No vector image conversion service is registered.");
            string stFile = Path.GetFullPath(HostServices.LocalPath(args[0]));
            var size = new Size(int.Parse(args[1]), int.Parse(args[2]));
            ImageScalingMode mode = args.Contains("keep") ? ImageScalingMode.KeepAspectRatio : ImageScalingMode.Squeeze;
            Image image;
            if (args.Contains("stream"))
            {
                using (Stream stream = File.OpenRead(stFile))
                    image = size.IsEmpty ? service.RenderVectorImageIntrinsicSize(stream) : service.RenderVectorImage(stream, size, mode);
            }
            else
                image = size.IsEmpty ? service.RenderVectorImageIntrinsicSize(stFile) : service.RenderVectorImage(stFile, size, mode);
            using (image)
            {
                image.Save(HostServices.LocalPath(args[3]), ImageFormat.Png);
                HostServices.Out("rendered " + args[0] + " at " + image.Width + "x" + image.Height + " to " + args[3]);
            }
        }

        /// <summary>svg-profile FILE...: each file's SVG profile (tiny, full, unknown) as the SVG file info cache tells it.</summary>
        [HostAction("svg-profile")]
        void SvgProfile(string[] args)
        {
            ISVGFileInfoCache cache = ComponentManager.Singleton.SystemInstances.OfType<ISVGFileInfoCache>().First();
            foreach (string stFile in args)
            {
                IFileReference fileReference = HostServices.Engine.FileReferenceManager.GetExternalFile("svg|" + stFile, Primary.Handle, false);
                if (fileReference == null)
                    throw new FileNotFoundException("No file " + stFile);
                HostServices.Out(stFile + ": " + cache.DeriveSVGProfileType(fileReference));
            }
        }
    }
}
