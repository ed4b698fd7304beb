using System.Collections.Concurrent;

namespace Melmeza.UitilityFrame.Db
{
    /// <summary>
    /// 提供数据库操作
    /// 方便修改第三方sql为mysql等数据库
    /// </summary>
    public class MysqlDb : BaseIDb
    {
      
    }
}
