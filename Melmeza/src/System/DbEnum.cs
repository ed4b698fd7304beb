namespace System {
    /// <summary>
    /// Names are likely used as database identifiers, so renaming or reordering members can break
    /// lookups or stored ordinal values.
    /// </summary>
    public enum DbEnum {
        Master,

        /// <summary>
        /// 列车运行图
        /// </summary>
        db_drive_train,

        /// <summary>
        /// 框架
        /// </summary>
        db_frame,

        /// <summary>
        /// 上线实绩
        /// </summary>
        db_online_train,

        /// <summary>
        /// 开放平台
        /// </summary>
        db_open_platform,

        /// <summary>
        /// 端口转发
        /// </summary>
        db_port_forward,
        /// <summary>
        /// 按日统计
        /// </summary>
        db_xday,

        /// <summary>
        /// 按月统计
        /// </summary>
        db_ymonth,

        /// <summary>
        /// Date-suffixed members refer to specific partition databases.
        /// </summary>
        db_xday_20130903,
        db_xday_20130904,
        db_ymonth_201309
    }
}
