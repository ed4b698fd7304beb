namespace System {
    /// <summary>
    /// Sets how often a repeat check recurs: per day, per hour or per minute.
    /// </summary>
    public enum EnumRepeat {

        /// <summary>
        /// 当天重复检查
        /// </summary>
        Day,

        /// <summary>
        /// 每小时重复检查
        /// </summary>
        Hour,

        /// <summary>
        /// 每分钟重复检查
        /// </summary>
        Minute,
    }
}
