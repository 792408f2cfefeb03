/*
 * Builds the audit-related UI descriptions for a module from tables that dataImpl returns: grid
 * columns, filter controls, mobile card layouts and the audit-history screen. GetAuditHistoryInfo
 * is the public entry point. It takes columns and filters either from stored definitions or from a
 * fixed layout, then wraps them in two GridPanel objects. The column helper turns each returned
 * DataRow into a RowColumn. The card helpers pass card rows through ConvertOldMobileCard, which
 * styles each card by its row position. GetAuditStep reads the flow step list and keeps only its
 * first row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Audit;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;


namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary> 获取审核列。 </summary>
        ///
        /// <param name="moduleId">  Identifier for the module. </param>
        /// <param name="stepId">    Identifier for the step. </param>
        /// <param name="stepCode">  The step code. </param>
        /// <param name="isBase">    True to is base. </param>
        ///
        /// <returns> The audit step columns. </returns>

        private IList<Component> GetAuditStepColumns(string moduleId, string stepId, string stepCode, bool isBase)
        {
            // The column query also receives the current user's id, alongside the module, step id,
            // step code and the isBase flag, which are forwarded unchanged.
            var dt = dataImpl.GetAuditStepColumns(moduleId, stepId, stepCode, user.UserId, isBase);
            // Each DataRow becomes one RowColumn, built with false and the shared util, in the
            // table's row order; an empty table gives an empty list rather than null.
            return dt.AsEnumerable().Select(row => new RowColumn(row, false, util)).ToList<Component>();
        }

        /// <summary> 获取发布模块的数据列。 </summary>
        ///
        /// <param name="moduleId">  Identifier for the module. </param>
        /// <param name="stepCode">  The step code. </param>
        /// <param name="isBase">    True to is base. </param>
        ///
        /// <returns> The pub module column cards. </returns>

        private object GetPubModuleColumnCards(string moduleId, string stepCode, bool isBase)
        {
            // Reads the same card table as GetAuditStepColumnCards with the same arguments and
            // converts it the same way, so a table with no rows yields null.
            var dt = dataImpl.GetAuditStepColumnCards(moduleId, stepCode, isBase);
            return ConvertOldMobileCard(dt);
        }

        /// <summary> 获取审核列数据得卡片模式。 </summary>
        ///
        /// <param name="moduleId">  Identifier for the module. </param>
        /// <param name="stepCode">  The step code. </param>
        /// <param name="isBase">    True to is base. </param>
        ///
        /// <returns> The audit step column cards. </returns>

        private object GetAuditStepColumnCards(string moduleId, string stepCode, bool isBase)
        {
            var dt = dataImpl.GetAuditStepColumnCards(moduleId, stepCode, isBase);
            return ConvertOldMobileCard(dt);
        }

        /// <summary> Converts the given dt val to an old mobile card. </summary>
        ///
        /// <param name="dtVal"> The dt value. </param>
        ///
        /// <returns> The converted old mobile card. </returns>

        private object ConvertOldMobileCard(DataTable dtVal)
        {
            // Cards are built in row order, and a row's index decides its styling, so the table's
            // ordering determines which row becomes the large first line.
            var lstTT = new List<MobileCard>();
            for (var i = 0; i < dtVal.Rows.Count; i++)
            {
                var color = (DataTableUtil.Get(dtVal.Rows[i], "color", null) ?? "").ToString();
                // A missing color value and the value "0" are both treated as unset and replaced
                // by a positional default.
                if (string.IsNullOrEmpty(color) || color == "0")
                {
                    // Only the first two rows get a default color. For example, with three rows
                    // whose color is empty, row 0 gets "#2b2b2b", row 1 gets "#efb463" and row 2
                    // keeps an empty color.
                    switch (i)
                    {
                        case 0:
                            color = "#2b2b2b";
                            break;
                        case 1:
                            color = "#efb463";
                            break;
                        default:
                            color = "";
                            break;
                    }
                }

                // Styling is fixed by position. Row 0 is bold with font size 20 and height 30. Row
                // 1 has size 12, height 15 and a split line. Later rows take their font size from
                // the "size" column and get height 20. Content comes from the "field" column and
                // is empty when absent.
                lstTT.Add(new MobileCard()
                {
                    Align = 1,
                    BgColor = "",
                    Bold = i == 0,
                    Content = (DataTableUtil.Get(dtVal.Rows[i], "field", null) ?? "").ToString(),
                    DType = 0,
                    DbColor = "",
                    DfColor = "",
                    FColor = color,
                    FStrikeLine = false,
                    Fitalic = false,
                    FontFamily = "宋体",
                    FontSize = i == 0 ? 20 : i == 1 ? 12 : DataTableUtil.Get(dtVal.Rows[i], "size", null).ToInt32(),
                    RightAlign = false,
                    RowHeight = i == 0 ? 30 : i == 1 ? 15 : 20,
                    RowId = i,
                    SplitLine = i == 1
                });
            }
            // All cards go into a single group object inside an ArrayList. When the table has no
            // rows the result is null rather than an empty group, and GetAuditHistoryInfo assigns
            // that directly to MobileCards.
            return lstTT.Count > 0 ? new ArrayList()
            {
                new
                {
                    title = "分组",
                    collapsible = false,
                    columns = 0,
                    contents = lstTT
                }
            } : null;
        }

        /// <summary> 获取审核历史信息。 </summary>
        ///
        /// <param name="module"> The module. </param>
        ///
        /// <returns> The audit history information. </returns>
        public ArrayList GetAuditHistoryInfo(ModuleBase module)
        {
            var items = new ArrayList();
            // Any BaseModule counts as a base grid, which changes the identifier captions and is
            // passed as isBase to the column and card queries.
            var baseGrid = module is BaseModule;
            IList<Field> fields = null;
            IList<Component> columns = null;
            // When OverBackSql is set, both the filter controls and the grid columns come from
            // stored definitions keyed by OverBackKey and the module id; otherwise a hard-coded
            // layout is used.
            if (!String.IsNullOrEmpty(module.OverBackSql))
            {
                var overDt = dataImpl.GetCondition(module.OverBackKey, 0);
                fields = util.CreateControl(overDt, (Module)module, true, module.OverBackKey);  //生成查询控件
                // The card query further down also uses "999" as its step code, so columns and
                // cards are read for the same step code.
                columns = GetAuditStepColumns(module.ModuleId, "999", "999", baseGrid);
            }
            else
            {
                // MenuPrefix is lowercased and prepended to field names, so a prefix "AB" binds to
                // "aboperatedate". A null prefix becomes empty and binds to the bare names.
                var pf = (module.MenuPrefix ?? "").ToLower();
                columns = new List<Component>
                {
                    new Column
                    {
                        // Only the identifier column binds to IdField exactly as given; every
                        // other fixed column binds to a prefixed field name.
                        text = baseGrid ? "数据标识号" : "单据号",
                        dataIndex = string.Format("{0}", module.IdField),
                        width = 1
                    },
                    new Column { text = "制单日期", dataIndex = string.Format("{0}operatedate", pf), xtype = "datecolumn", format = "yyyy-MM-dd", width = 1 },
                    new Column { text = "制单人", dataIndex = string.Format("{0}operatorname", pf), width = 1 },
                    new Column { text = "提交时间", dataIndex = string.Format("{0}operatedate", pf), xtype = "datecolumn", format = "yyyy-MM-dd", width = 1 },
                    new Column { text = "提交人", dataIndex = string.Format("{0}affirmername", pf), width = 1 },
                    new Column { text = "终审时间", dataIndex = string.Format("{0}stepovertime", pf), xtype = "datecolumn", format = "yyyy-MM-dd", width = 1 },
                    new Column { text = "终审人", dataIndex = string.Format("{0}stepovername", pf), width = 1 }
                };

                // The fixed filters are two optional date bounds named bdate and edate, a user
                // picker whose store sends the module id with fixed query parameters, and a plain
                // billcode text field.
                fields = new List<Field>
                {
                    new LabelCheckBox(null, new DateField(null)
                    {
                        name = "bdate",
                        fieldLabel = "终审时间起",
                        format = "yyyy-MM-dd",
                        width = 143,
                        labelWidth = 72
                    }),
                    new LabelCheckBox(null, new DateField(null)
                    {
                        name = "edate",
                        fieldLabel = "终审时间止",
                        format = "yyyy-MM-dd",
                        width = 143,
                        labelWidth = 72
                    }),
                    new LabelCheckBox(null, new ComboBox((DataRow)null)
                    {
                        name = "stepovername",
                        fieldLabel = "终审人",
                        width = 143,
                        labelWidth = 72,
                        valueField = "UserCode",
                        displayField = "UserName",
                        queryParam = "username",
                        store = new DataStore()
                        {
                            extraParams = new
                            {
                                ModuleId = module.ModuleId,
                                userType = 0,
                                operStepId = 99,
                                queryParam = "UserName"
                            }
                        }
                    }),
                    new TextField(null)
                    {
                        name = "billcode",
                        fieldLabel = baseGrid ? "数据标识号" : "单据号",
                        width = 143,
                        labelWidth = 72
                    }
                };
            }

            // The toolbar is the filter list followed by two buttons; the null check keeps the
            // buttons out when no filter list exists. The buttons name their client handlers
            // "search" and "OnBack" as strings.
            var tbarItems = fields?.ToList<Component>();
            if (tbarItems != null)
            {
                tbarItems.Add(new Button { text = "查询", handler = "search" });
                tbarItems.Add(new Button { text = "返审", handler = "OnBack" });
            }

            // This first grid shows the records themselves. Its store sends StepId -999 with the
            // module id, and it is marked read-only. Mobile cards are skipped when WindowsDirver
            // is set. The filter panel height is looked up by OverBackKey in both branches.
            items.Add(new GridPanel
            {
                columns = columns,
                IdField = module.IdField,
                TbarItems = tbarItems,
                SHeight = dataImpl.GetConditionPanleHeight(module.OverBackKey),
                MobileCards = WindowsDirver ? null : GetAuditStepColumnCards(module.ModuleId, "999", baseGrid),
                store = new DataStore
                {
                    extraParams = new { StepId = -999, module.ModuleId }
                },
                ElseValue = new { readOnly = true }
            });
            //已完成单据明细
            items.Add(new GridPanel
            {
                IdField = module.IdField,
                title = "已完成单据明细",
                columns = new List<Component>
                {
                    new Column { text = "步骤代码", dataIndex = "stepcode", width = 1 },
                    new Column { text = "步骤名称", dataIndex = "stepname", width = 1 },
                    new Column { text = "发生时间", dataIndex = "happentime", xtype = "datecolumn", format = "yyyy-MM-dd", width = 1 },
                    new Column { text = "操作时间", dataIndex = "opertime", xtype = "datecolumn", format = "yyyy-MM-dd", width = 1 },
                    new Column { text = "操作人员", dataIndex = "operatorname", width = 1 },
                    new Column { text = "操作方向", dataIndex = "operdirectionname"},
                    new Column { text = "操作意见", dataIndex = "operadvice", width = 1 },
                    new Column { text = "自动审核", dataIndex = "autoaudit", width = 1 }
                },
                store = new DataStore
                {
                    extraParams = new
                    {
                        ModuleId = module.ModuleId,
                        BillCode = -1
                    }
                }
            });

            // The returned list holds exactly two grids: the record grid first, then the step
            // detail grid, whose store starts with BillCode -1 alongside the module id.
            return items;
        }

        /// <summary>
        /// Gets the audit step.
        /// </summary>
        /// <param name="stepId">The step identifier.</param>
        /// <param name="isBase">If set to <c>true</c> [is base].</param>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="stepCode">The step code.</param>
        /// <returns>Talsanix.WebErp.Core.Entities.Audit.AuditStep.</returns>
        protected AuditStep GetAuditStep(int stepId, bool isBase, string moduleId = "", string stepCode = "")
        {
            // Lists flow steps by module, step id, step code and base flag. moduleId and stepCode
            // default to empty and are passed on unchanged.
            var dt = dataImpl.GetFlowStepList(moduleId, stepId, isBase, stepCode);
            // Only the first returned row becomes an AuditStep, and any further rows are ignored;
            // if no row comes back, the result is null.
            return dt.AsEnumerable().Select(row => new AuditStep(row)).FirstOrDefault();
        }

    }
}
