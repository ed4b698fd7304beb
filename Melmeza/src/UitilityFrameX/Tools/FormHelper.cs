namespace UitilityFrameX.Tools
{
    /// <summary>
    /// form工具类,如：获取form相关对象，以简化代码
    /// </summary>
    public class FormHelper
    {

       


    }
}
