namespace Melmeza.UitilityFrame.Db
{
    /// <summary>
    /// 数据库公共操作标记接口（无成员）
    /// </summary>
    public interface ICommon
    {
    }
}
