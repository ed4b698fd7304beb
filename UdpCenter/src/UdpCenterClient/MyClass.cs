/*
 * Declares an empty public class with no members or behavior.
 */
namespace UdpCenterClient
{
    public class MyClass
    {
    }
}
