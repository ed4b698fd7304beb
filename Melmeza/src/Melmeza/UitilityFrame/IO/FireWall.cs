using UitilityFrameX;
namespace Melmeza.UitilityFrame.IO
{
    /// <summary>
    /// Empty type with no members.
    /// </summary>
    public class FireWall
    {
    }
}
