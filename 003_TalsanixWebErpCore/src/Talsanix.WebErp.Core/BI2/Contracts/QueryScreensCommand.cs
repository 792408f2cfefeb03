/*
 * Carries the screen-list query as plain settable values: search text, state filter, sort field
 * and direction, page number and page size.
 */
namespace Talsanix.WebErp.Core.BI2.Contracts
{
    // 大屏列表查询条件（由 ScreenWorkbenchPolicy.Normalize 规范化）。
    public sealed class QueryScreensCommand
    {
        public string Search { get; set; }
        public string State { get; set; }
        public string SortBy { get; set; }
        public string SortDirection { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
    }
}
