/*
 * Declares ExportXls, a class in UitilityFrameX.IO with no members.
 */
namespace UitilityFrameX.IO
{
    public class ExportXls
    {
    }
}
