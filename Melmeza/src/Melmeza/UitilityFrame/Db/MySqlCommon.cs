/*
 * Declares an empty class implementing ICommon, with no members of its own.
 */
using System.Collections.Concurrent;
using UitilityFrameX;
using MySql.Data.MySqlClient;
namespace Melmeza.UitilityFrame.Db
{
    public class MySqlCommon :ICommon
    {


    }
}
