namespace NetCommClient
{
    /// <summary>
    /// 请求类型
    /// </summary>
    public enum RequestMethod
    {
        GET,
        POST,
        Other
    }
}
