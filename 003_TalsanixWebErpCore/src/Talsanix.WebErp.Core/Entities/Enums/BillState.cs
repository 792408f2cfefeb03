/*
 * Defines bill lifecycle states, bill menu kinds, and chart kinds for modules. BillState runs from
 * -1 to 4, so default(BillState) is Draft. ChartType is numbered from 1 to 17, so
 * default(ChartType), 0, matches none of its members.
 */
using Talsanix.WebErp.Core.Entities;

namespace Talsanix.WebErp.Core.Entities.Enums
{
    /// <summary>
    /// Values run from Canceled at -1 to Over at 4; a zero value reads as Draft.
    /// </summary>
    public enum BillState
    {
        Canceled = -1,
        Draft = 0,
        Applied = 1,
        /// <summary>
        /// The member is spelled Aduit as it stands.
        /// </summary>
        Aduit = 2,
        Backed = 3,
        Over = 4,
    }

    /// <summary>
    /// Numbered 0 to 2, so a zero value is BillSource.
    /// </summary>
    public enum BillMenuEnum
    {
        BillSource = 0,
        BillSourceDetail = 1,
        BillDetail = 2,
    }
}
namespace Talsanix.WebErp.Core.Entities.Enums
{

    /// <summary>
    /// 模块图形类型
    /// </summary>
    public enum ChartType
    {
        /// <summary>
        /// Numbering starts at 1, so an unset ChartType of 0 is not a named member.
        /// </summary>
        Line = 1,
        Bar = 2,
        Pie = 3,
        Map =4,
        Radar = 5,
        Candlestick = 6,
        Boxplot = 7,
        Heatmap = 8,
        Graph = 9,
        Treemap = 10,
        Parallel = 11,
        Sankey = 12,
        Funnel = 13,
        Gauge = 14,
        PictorialBar = 15,
        ThemeRiver = 16,
        Scatter = 17
    }
}
