/*
 * Declares FlowManage, a class in UitilityFrameX.Jp with no members.
 */
namespace UitilityFrameX.Jp
{
    public class FlowManage
    {
    }
}
