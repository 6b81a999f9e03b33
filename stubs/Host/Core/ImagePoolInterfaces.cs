// Stand-in of the environment's image pool interfaces, through which the environment and other
// plug-ins use image pools, their items and images.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Rendering;

namespace PELTELOR.ElreVia.Rendering
{
    public enum SVGProfileType { SVGUnknown, SVGTiny, SVGFull }
}

namespace PELTELOR.ElreVia.ImagePool
{
    public enum ImageScalingMode
    {
        Squeeze,
        KeepAspectRatio,
        RespectAspectRatio = KeepAspectRatio,
    }

    public interface IImageInfo : IDisposable
    {
        Image Image { get; }
        Exception ImageAccessException { get; }
    }

    public interface IImageInfoVectorBased : IImageInfo
    {
        Image RenderImage(Size size, ImageScalingMode scalingMode);
        Image RenderIntriniscSize();
        Size IntrinsicSize { get; }
    }

    public interface IImagePoolItem
    {
        string ID { get; set; }
        string FileID { get; set; }
        Image Image { get; set; }
    }

    public interface IImagePoolItem2 : IImagePoolItem
    {
        int ItemId { get; }
    }

    public interface IImagePoolItem3 : IImagePoolItem2
    {
        IImageInfo ImageInfo { get; }
        void ResetImageInfo();
    }

    public interface IImagePoolObject : IStandaloneObject, IManagedObject
    {
        int Count { get; }
        IImagePoolItem this[int nIndex] { get; }
        IImagePoolItem GetImagePoolItem(int nIndex);
        IImagePoolItem GetImagePoolItemFromID(string stID);
        bool ContainsID(string stID, out int nIndex);
        Image GetImageFromID(string stID);
        void Insert(int nIndex, IImagePoolItem item);
        void Add(IImagePoolItem item);
        void Remove(IImagePoolItem item);
    }

    public interface IImagePoolObject2 : IImagePoolObject
    {
        IImagePoolItem2 CreateItem();
        IImagePoolItem2 GetImagePoolItemFromItemId(int nItemId);
        IImagePoolItem GetImagePoolItemFromFileID(string stFileID);
    }

    public interface IImagePoolObject5 : IImagePoolObject2
    {
        void RemoveAll();
    }

    public interface IImagePoolObjectProperty3 : IObjectProperty
    {
        string SymbolTextList { get; set; }
    }

    public interface IImagePoolObjectProperty4 : IImagePoolObjectProperty3
    {
    }

    public interface IGlobalImagePoolObject : IImagePoolObject
    {
        IImagePoolItem AddImagePoolItem(string stImageFileName);
    }

    public interface IImagePoolSearcher
    {
        void Initialize(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid);
        IImagePoolObject SearchForImagePool(string stImageId);
    }

    public interface IImagePoolSearcher2 : IImagePoolSearcher
    {
        IImagePoolObject SearchForImagePool(string[] stPath, string stId);
        bool LookInGlobalImagePool { get; set; }
        bool LookInLibraries { get; set; }
    }

    public interface IGlobalImagePoolSearcher
    {
        void Initialize(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid);
        IMetaObjectStub SearchForImagePool(string stFileName, out bool bExists, out string stId);
    }

    public interface IImagePoolUtilities
    {
        void SetImageInImagePoolItem(IImagePoolItem item, int nProjectHandle, Guid objectGuid);
    }

    public interface ISVGFileInfoCache
    {
        SVGProfileType DeriveSVGProfileType(IFileReference fileRefImg);
    }

    public interface IVectorbasedImageConversionService
    {
        Image RenderVectorImage(string fileName, Size size, ImageScalingMode scalingMode);
        Image RenderVectorImage(Stream stream, Size size, ImageScalingMode scalingMode);
        Image RenderVectorImageIntrinsicSize(string fileName);
        Image RenderVectorImageIntrinsicSize(Stream stream);
    }

    public interface IImagePoolCodeGenerationEnvironment
    {
    }

    public interface ILegacyAbsoluteImagePathProvider
    {
    }

    public interface IImageColorRestrictions
    {
        IEnumerable<uint> SupportedColorValues { get; }
    }

    public interface ITargetConstraintImageRestrictionsProvider
    {
        IEnumerable<IImageColorRestrictions> GetColorRestrictions(int nProjectHandle, Guid objectGuid);
    }
}

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>The image pool's editor view, as the environment knows it.</summary>
    public interface IImagePoolEditor
    {
    }
}
