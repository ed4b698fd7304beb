namespace NetCommClient.SB5po5PotTQcgDPiVX
{
    /// <summary>
    /// 请求类型
    /// </summary>
    public enum D4HmM3BwZIqpMIkSNp
    {
        GET,
        POST,
        Other
    }
}
