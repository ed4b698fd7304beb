/*
 * Declares a class whose only member is an empty public constructor.
 */
namespace NetCommClient
{
using UitilityFrameX.Tools;
using NetComm.ByteLib;
using NetComm;
public class MyClass
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public MyClass()
    {
    }
}
}
