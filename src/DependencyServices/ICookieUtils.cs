namespace ObroTia.DependencyServices
{
    /// <summary>
    /// Platform cookie store; ReadCookie's result for a missing key depends on the platform
    /// implementation.
    /// </summary>
    public interface ICookieUtils
    {
        /// <summary>
        /// 写入cookie
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Value"></param>
        void WriteCookie(string Key ,string Value);
        /// <summary>
        /// 读取cookie
        /// </summary>
        /// <param name="Key"></param>
        /// <returns></returns>
        string ReadCookie(string Key);

        /// <summary>
        /// 清除Cookie
        /// </summary>
        void ClearAllCookies();
    }
}
