// Stand-in of the environment's target constraints of images: the colours a device can show. The
// list is empty (no restriction) until the `image-colors` action fills it.
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.ImagePool;

namespace PELTELOR.ElreVia.Host
{
    [TypeGuid("{7D2E5A18-4C93-4F6B-B0E1-9A3C6D8F2B54}")]
    public class TargetConstraintImageRestrictionsProvider : ITargetConstraintImageRestrictionsProvider
    {
        /// <summary>The colours (0xRRGGBB) the device supports; empty means any.</summary>
        public static readonly List<uint> SupportedColors = new List<uint>();

        public IEnumerable<IImageColorRestrictions> GetColorRestrictions(int nProjectHandle, Guid objectGuid)
        {
            if (SupportedColors.Count > 0)
                yield return new ColorRestrictions(SupportedColors.ToArray());
        }

        private class ColorRestrictions : IImageColorRestrictions
        {
            public ColorRestrictions(uint[] colors) { SupportedColorValues = colors; }
            public IEnumerable<uint> SupportedColorValues { get; }
        }
    }
}
