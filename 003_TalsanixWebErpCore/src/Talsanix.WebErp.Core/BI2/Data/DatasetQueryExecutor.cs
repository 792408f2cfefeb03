namespace Talsanix.WebErp.Core.BI2.Data
{
    /// <summary>
    /// 执行数据集查询。
    /// </summary>
    public delegate DatasetQueryResult DatasetQueryExecutor(DatasetQueryRequest request);
}
