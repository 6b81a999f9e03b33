namespace PELTELOR.ElreVia.ImagePool.SVG
{
  using System.IO;


  /// <summary>
  /// The factory for ISVGRendererWrapper implementation.
  /// </summary>
  internal class SVGRendererFactory
  {
    /// <summary>
    /// The SVGRendererFactory singleton
    /// </summary>
    internal static readonly SVGRendererFactory Factory = new SVGRendererFactory();


    /// <summary>
    /// Initializes a new instance of the <see cref="SVGRendererByProxyWrapper"/> class.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    internal ISVGRendererWrapper Create(string fileName)
    {
      return new SVGRendererByProxyWrapper(fileName);
    }
    /// <summary>
    /// Creates a renderer reading from the given stream instead of a file.
    /// </summary>
    internal ISVGRendererWrapper Create(Stream stream)
    {
      return new SVGRendererByProxyWrapper(stream);
    }
  }
}
