/*
 * Declares an empty public class in the utility namespace.
 */
namespace Melmeza.UitilityFrame
{
    public class MyClass
    {
    }
}
