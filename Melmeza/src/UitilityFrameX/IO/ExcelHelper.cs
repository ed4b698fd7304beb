namespace UitilityFrameX.IO
{
    /// <summary> 
    /// Excel操作类
    /// </summary> 
    public class ExcelHelper
    {
    }
}
