/*
 * Declares a disposable SVG renderer that reports sizes, prepares at its intrinsic or a given
 * size, and renders an image.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using PELTELOR.ElreVia.SVGRendererCommon;

namespace PELTELOR.ElreVia.ImagePool.SVG
{
	internal interface ISVGRendererWrapper : IDisposable
	{
		Size GetIntrinsicSize();
		void PrepareIntrinsic();
		void Prepare(Size sz, bool isotropic);
		Size PreparedSize();
		System.Drawing.Image RenderToImage();
	}
}
