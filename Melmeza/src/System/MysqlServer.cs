/*
 * Declares an empty public class with no members.
 */
namespace System
{
    public class MysqlServer
    {
    }
}
