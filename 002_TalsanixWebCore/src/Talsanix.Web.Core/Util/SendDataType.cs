namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// 请求/返回的数据格式 (RequestParams.DataType、ResDataType)
    /// </summary>
    public enum SendDataType
    {
        Text,
        Json,
        Xml,
        Script
    }

    /// <summary>
    /// 请求过程提示信息的类型 (RequestParams.ShowInfo)
    /// </summary>
    public enum InfoType
    {
        Info,
        Error
    }

    /// <summary>
    /// 表达式求值出错时的处理: 返回值作为求值结果
    /// </summary>
    public delegate object OnEvalError(string statement, System.Exception ex);
}
