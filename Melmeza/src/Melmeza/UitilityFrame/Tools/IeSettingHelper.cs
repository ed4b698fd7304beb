using Microsoft.Win32;

namespace Melmeza.UitilityFrame.Tools {
    /// <summary>
    /// IE浏览器设定相关帮助类
    /// </summary>
    public class IeSettingHelper {
    }
}
