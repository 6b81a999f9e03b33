// Stand-in of the environment's find-and-replace API of objects: an object hands out its texts
// one by one, each at a position of its own making, and describes a position for the result list.
namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IFindReplaceObject
    {
        /// <summary>The next text from nPosition on (0: the first), or null past the last; nPosition and nLength are set to the text returned.</summary>
        string GetContentString(ref long nPosition, ref int nLength, bool bWord);
        string GetPositionText(long nPosition);
    }
}
