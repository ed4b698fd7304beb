/// <summary>
/// 数据访问标记接口（无成员）
/// </summary>
public interface IDb
{
}
