/*
 * Declares an AutoRunSetting class with no members, importing Microsoft.Win32.
 */
using Microsoft.Win32;

namespace Melmeza.UitilityFrame.Tools {
    public class AutoRunSetting {
    }
}
