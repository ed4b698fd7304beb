/*
 * Holds no resources; Dispose only tells the runtime not to finalize the object, so disposing it
 * releases nothing.
 */
using System;
using System.Data.SQLite;
using UitilityFrameX;

namespace Melmeza.UitilityFrame.Db
{
    /// <summary>
    /// Sqlite数据库常用操作函数
    /// </summary>
    public class SQLiteHelper : IDisposable
    {
        #region IDisposable 成员

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
