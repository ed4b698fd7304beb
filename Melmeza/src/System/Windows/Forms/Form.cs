/*
 * Declares Form as a subclass of the plain class IWin32Window, neither with members.
 */
namespace System.Windows.Forms
{
    public class Form : IWin32Window
    {

    }
    public class IWin32Window
    {

    }
}
