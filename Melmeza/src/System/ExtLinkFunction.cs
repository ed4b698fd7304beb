using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;


namespace System
{
    /// <summary>
    /// 扩展函数大杂烩
    /// </summary>
    public static class ExtLinkFunction
    {
        /// <summary>
        /// 执行一项操作然后返回该对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T Do<T>(this T t, Action< T> action)
        {
            action(t);
            return t;
        }
    }
}
