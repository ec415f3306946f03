namespace ObroTia
{
    /// <summary>
    /// 供服务端调用
    /// </summary>
    public interface IBaseUrl { string Get(); }

}
