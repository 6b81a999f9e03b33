namespace PELTELOR.ElreVia.ImagePool.SVG
{
	using System;
	using System.Drawing;
	using System.IO;
	using PELTELOR.ElreVia.Core.Components;

	/// <summary>
	/// Component responsible for conversion of vector based image contents into rendered objects in form of <see cref="Image"/>.
	/// </summary>
	[TypeGuid("{24E9E571-58C1-4CFE-A96A-A987C5D539EA}")]
	public class VectorbasedConversionService : IVectorbasedImageConversionService
	{
		/// <summary>
		/// Renders SVG image into <see cref="Image"/> retrieved from a file.
		/// </summary>
		/// <param name="fileName">Path to the SVG file.</param>
		/// <param name="size">Size of the image.</param>
		/// <param name="scalingMode">Scaling mode to be applied during image rendering.</param>
		/// <returns>Instance of <see cref="Image"/> representing the rendered SVG image.</returns>
		public System.Drawing.Image RenderVectorImage(string fileName, System.Drawing.Size size, ImageScalingMode scalingMode)
		{
			// Checked before the factory call, so a null path never reaches the renderer and the
			// caller gets the parameter name.
			if (fileName == null)
			{
				throw new System.ArgumentNullException("fileName");
			}

			// The wrapper is disposed when this block is left, both after RenderToImage returns
			// and when Prepare or RenderToImage throws.
			using (var rendererWrapper = SVGRendererFactory.Factory.Create(fileName))
			{
				// Only KeepAspectRatio passes true; every other mode, including a value outside
				// the enum, passes false and so does not ask to keep proportions.
				rendererWrapper.Prepare(size, scalingMode == ImageScalingMode.KeepAspectRatio);

				return rendererWrapper.RenderToImage();
			}
		}

		/// <summary>
		/// Renders SVG image into <see cref="Image"/> retrieved from content stream.
		/// </summary>
		/// <param name="stream">Stream containing the SVG data.</param>
		/// <param name="size">Size of the image.</param>
		/// <param name="scalingMode">Scaling mode to be applied during image rendering.</param>
		/// <returns>Instance of <see cref="Image"/> representing the rendered SVG image.</returns>
		public System.Drawing.Image RenderVectorImage(System.IO.Stream stream, System.Drawing.Size size, ImageScalingMode scalingMode)
		{
			if (stream == null)
			{
				throw new System.ArgumentNullException("stream");
			}

			using (var rendererWrapper = SVGRendererFactory.Factory.Create(stream))
			{
				// Same mapping as the file overload: only KeepAspectRatio passes true.
				rendererWrapper.Prepare(size, scalingMode == ImageScalingMode.KeepAspectRatio);

				return rendererWrapper.RenderToImage();
			}
		}

		/// <summary>
		/// Renders SVG image into <see cref="Image"/> retrieved from a file in its intrinsic size.
		/// </summary>
		/// <param name="fileName">Path to the SVG file.</param>
		/// <returns>Instance of <see cref="Image"/> representing the rendered SVG image.</returns>
		public System.Drawing.Image RenderVectorImageIntrinsicSize(string fileName)
		{
			if (fileName == null)
			{
				throw new System.ArgumentNullException("fileName");
			}

			using (var rendererWrapper = SVGRendererFactory.Factory.Create(fileName))
			{
				// No size is given here; PrepareIntrinsic takes the place of Prepare before
				// rendering.
				rendererWrapper.PrepareIntrinsic();

				return rendererWrapper.RenderToImage();
			}
		}

		/// <summary>
		/// Renders SVG image into <see cref="Image"/> retrieved from content stream in its intrinsic size.
		/// </summary>
		/// <param name="stream">Stream containing the SVG data.</param>
		/// <returns>Instance of <see cref="Image"/> representing the rendered SVG image.</returns>
		public System.Drawing.Image RenderVectorImageIntrinsicSize(System.IO.Stream stream)
		{
			if (stream == null)
			{
				throw new System.ArgumentNullException("stream");
			}

			// Disposed on both the normal and the throwing path, as in the other overloads.
			using (var rendererWrapper = SVGRendererFactory.Factory.Create(stream))
			{
				rendererWrapper.PrepareIntrinsic();

				return rendererWrapper.RenderToImage();
			}
		}
	}
}
