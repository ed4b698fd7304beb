/*
 * Declares an empty class implementing ICommon, with no members of its own.
 */
using System.Collections.Concurrent;
using System.Data.SqlClient;
using UitilityFrameX;

namespace Melmeza.UitilityFrame.Db
{
    public class MsSqlCommon :ICommon
    {
     

    }
}
