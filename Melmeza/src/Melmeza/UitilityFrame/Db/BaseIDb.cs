/*
 * Declares an empty base class implementing IDb, which MsSqlDb and MysqlDb extend.
 */
namespace Melmeza.UitilityFrame.Db
{
    public class BaseIDb : IDb
    {
    }
}
