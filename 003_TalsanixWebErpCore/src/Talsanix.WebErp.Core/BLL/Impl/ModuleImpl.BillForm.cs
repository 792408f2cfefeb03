/*
 * Builds what a bill editing screen needs: the configured BillModule with its master fields,
 * detail grid, source-bill panels and audit details, plus the detail rows for an existing bill.
 * GetBillAddOrUpdInfo is the entry point. It loads the module and resolves the context-menu button
 * and source buttons. It then fills master fields, audit details, popup fields and the detail grid
 * in that order. The one BillModule instance is mutated along the way, and GetBillMasterFields may
 * write a freshly generated bill number into its IdValue. GetBillDetail still treats the bill as
 * new because it also checks the caller's idVal, which stays empty.
 */
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Audit;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// Returns null when no module matches moduleId and menuid; otherwise returns the filled
        /// BillModule. An empty idVal means a new bill.
        /// </summary>
        public virtual object GetBillAddOrUpdInfo(string idVal, string moduleId, string menuid,
            string contextMenuId = "", string leftRecord = "")
        {
            BillModule module = GetBillModule(moduleId, menuid);
            if (module == null)
                return null;
            module.ContextMenuId = contextMenuId;
            // leftRecord is decoded only when it starts with "{"; any other value leaves
            // LeftRecord as loaded.
            if (!string.IsNullOrEmpty(leftRecord) && leftRecord.StartsWith("{"))
            {
                module.LeftRecord = JSON.Decode(leftRecord, typeof(Hashtable)) as Hashtable;
            }
            // When a context menu id is given, that button's Pm7 value replaces BillSourceIds,
            // which in turn filters the source buttons loaded on the next step.
            if (!string.IsNullOrEmpty(module.ContextMenuId))
            {
                module.PopBtn = GetContextMenuBtn(module.ContextMenuId.ToInt32(), module.LeftRecord);
                module.BillSourceIds = module.PopBtn.Pm7;
            }
            module.SourceTab = dataImpl.GetBillSourceButtons(moduleId, module.BillSourceIds, "0,1", user.UserName);
            // HasSource is true only when the source-button query returned at least one row; a
            // null table counts as none.
            module.HasSource = module.SourceTab != null && module.SourceTab.Rows.Count > 0;
            // ApplyAble is set only when the module has at least one flow step.
            module.ApplyAble = dataImpl.GetFlowStepCount(moduleId, false) > 0;
            module.IdValue = idVal;
            // Must run before the detail grid is built: for a new bill it assigns a new bill
            // number to module.IdValue.
            module.Main = GetBillMasterFields(module);
            // Audit details are loaded only for an existing bill; on failure the error is logged
            // and an empty list is used, so the form still opens.
            if (!string.IsNullOrEmpty(idVal))
            {
                try
                {
                    module.AuditDetails = GetCurrentBillAuditDetails(module);
                }
                catch (Exception ex)
                {
                    module.AuditDetails = new List<Component>();
                    LoggerHandler.Error(this, string.Format("获取单据[{0}][{1}]附加信息配置出错!", module.ModuleId, idVal), ex);
                }
            }
            // Popup fields are fetched only when the module has a PopupUnionCode.
            if (!string.IsNullOrEmpty(module.PopupUnionCode))
            {
                module.PopupFields = dataImpl.GetBillPopUpFields(module.PopupUnionCode);
            }
            GridPanel detailMain = GetBillDetail(module, idVal);
            module.Detail = detailMain;
            // For an existing bill the detail store gets moduleId and idval as extra request
            // parameters, and a store is created if the grid has none. For a new bill the store is
            // left as GetBillDetail built it.
            if (!string.IsNullOrEmpty(idVal) && module.Detail != null)
            {
                if (detailMain.store != null)
                {
                    detailMain.store.extraParams = new
                    {
                        moduleId = moduleId,
                        idval = idVal
                    };
                }
                else
                {
                    detailMain.store = new DataStore
                    {
                        extraParams = new
                        {
                            moduleId = moduleId,
                            idval = idVal
                        }
                    };
                }
            }
            return module;
        }

        /// <summary>
        /// Chooses the step key for audit details. With no state, the lookup uses an empty step
        /// code. A finished bill always uses "999". Otherwise the key is the StepCode of the step
        /// GetAuditStep returns, or "999" when it returns null.
        /// </summary>
        protected virtual IList<Component> GetCurrentBillAuditDetails(BillModule module)
        {
            if (module == null || string.IsNullOrEmpty(module.IdValue))
                return new List<Component>();
            BillStateEn state = GetBillState(module);
            string curKey = state == null ? "" : state.StepCode;
            Entities.Audit.AuditStep thisStep = GetAuditStep(0, false, module.ModuleId, curKey);
            if (state != null && state.Finished)
            {
                curKey = "999";
            }
            else
            {
                curKey = thisStep == null ? "999" : thisStep.StepCode;
            }
            return GetAuditDetails(module, curKey);
        }

        /// <summary>
        /// Returns null for a null module. SetUpdateRow runs first with rowSql and the current
        /// IdValue, and then fields are created from the master rows for this user.
        /// </summary>
        public virtual List<Field> GetBillMasterFields(BillModule module, string rowSql = "")
        {
            BillModule m = module;
            if (m == null)
                return null;
            SetUpdateRow(m, rowSql, m.IdValue);
            var dtm = dataImpl.GetBillMasterRows(m.ModuleId, user.UserName);
            var dd = util.CreateControl(dtm, m).ToList();
            // Fields are changed in place: the id field becomes read-only. For a new bill a number
            // is drawn from BillSeq, stored on the module and used as the field default. Each
            // later match sees the filled IdValue and draws no new number.
            dd = dd.Select(field =>
            {
                if (field.name == m.IdField)
                {
                    field.readOnly = true;
                    if (string.IsNullOrEmpty(m.IdValue))
                    {
                        m.IdValue = GetNewBillNo(m.BillSeq);
                        field.defaultval = m.IdValue;
                    }
                }
                return field;
            }).ToList();
            return dd;
        }

        /// <summary>
        /// Request-facing overload that resolves the module with the MenuId property. If no module
        /// is found it returns a response with success left unset. Otherwise other carries the
        /// module, including any newly generated IdValue.
        /// </summary>
        public virtual BaseResponse GetBillMasterFields(string moduleId, string idValue,
            string leftRecord = "")
        {
            BaseResponse res = new BaseResponse();
            BillModule module = GetBillModule(moduleId, MenuId);
            if (module == null)
                return res;
            module.IdValue = idValue;
            module.SLeftRecord = leftRecord;
            res.data = GetBillMasterFields(module);
            res.other = module;
            res.success = true;
            return res;
        }

        /// <summary>
        /// Produces one BillSourceModule per source-list row. With moduleOnly set, only row data
        /// and ModuleId are filled. rightMenu is passed by ref to every GetRightMenu call across
        /// all rows.
        /// </summary>
        public virtual List<BillSourceModule> GetBillSourceModule(string moduleId, string id, string sourceType,
            bool moduleOnly = false)
        {
            DataTable dt = dataImpl.GetBillSourceList(moduleId, id, sourceType);
            var lis = new List<BillSourceModule>();
            List<object> rightMenu = null;
            foreach (DataRow row in dt.Rows)
            {
                var dbill = new BillSourceModule(row)
                {
                    ModuleId = moduleId,
                };
                if (!moduleOnly)
                {
                    dbill.TbarItems = GetCondition(dbill.Fromkey, 0);
                    var store = new DataStore()
                    {
                        extraParams = new
                        {
                            moduleId = moduleId,
                            sourceId = dbill.SourceId
                        }
                    };
                    // Source type 1 is shown as a TreePanel keyed by IdField and DisplayField;
                    // every other type gets a paged GridPanel with its own right menu and columns.
                    switch (dbill.SourceType)
                    {
                        case 1:
                            dbill.Main = new TreePanel()
                            {
                                title = dbill.Title,
                                store = store,
                                valueField = dbill.IdField,
                                displayField = dbill.DisplayField,
                                TbarItems = dbill.TbarItems
                            };
                            break;
                        default:
                            dbill.Main = new GridPanel()
                            {
                                title = dbill.Title,
                                PageAble = true,
                                TbarItems = dbill.TbarItems,
                                RightMenu = GetRightMenu(PublicUtil.GetBillConMenuKey(Entities.Enums.BillMenuEnum.BillSource) + dbill.Fromkey, 0, ref rightMenu),
                                columns = ToColumns(dataImpl.GetBillSourceGridFields(dbill.SourceId + "", user.UserId), false),
                                store = store
                            };
                            break;
                    }
                    DataTable dtdetail = dataImpl.GetBillSourceDetailFields(dbill.SourceId + "", user.UserId);
                    // Each source gets one paged detail grid whose IdField is the FieldName of the
                    // first detail field row. Its store sends SourceType = 1 along with moduleId
                    // and sourceId.
                    dbill.Details = new GridPanel[]
                    { 
                        new GridPanel()
                        {
                            PageAble = true,
                            RightMenu= GetRightMenu(PublicUtil.GetBillConMenuKey(Entities.Enums.BillMenuEnum.BillSourceDetail) + dbill.Fromkey, 0, ref rightMenu),
                            columns = ToColumns(dtdetail, false),
                            IdField = dtdetail.AsEnumerable().FirstOrDefault().Get("FieldName", "")+"",
                            store = new DataStore()
                            {
                                extraParams = new
                                {
                                    moduleId = moduleId,
                                    sourceId = dbill.SourceId,
                                    SourceType = 1
                                }
                            }
                        }
                    };
                }

                lis.Add(dbill);
            }
            return lis;
        }

        /// <summary>
        /// Builds the detail grid columns and right menu for the module. The grid is seeded with
        /// rows only through the context-menu button's dllpar9 query.
        /// </summary>
        public virtual GridPanel GetBillDetail(BillModule module, string idVal, bool selfEdit = true
            , string editFields = "", string requireFields = "")
        {
            DataTable dt = dataImpl.GetBillDetailFields(module.ModuleId, user.UserId, user.UserName, 0);
            // Edit flags are rewritten only when editFields is given and the table has an Edit
            // column. The table is copied first so the one returned by dataImpl is not changed.
            // Matching needs comma-wrapped lists: ",qty,price," matches field "Qty", but
            // "qty,price" never matches "qty".
            if (!string.IsNullOrEmpty(editFields) && dt.Columns.Contains("Edit"))
            {
                dt = dt.Copy();
                string fn;
                foreach (DataRow row in dt.Rows)
                {
                    fn = (row.Get("FieldName", "") + "").ToLower();
                    row["Edit"] = 1;
                    if (editFields.ToLower().Contains("," + fn + ","))
                    {
                        row["Edit"] = 0;
                    }
                    // requireFields is applied only inside this branch, so it has no effect when
                    // editFields is empty.
                    if (requireFields.ToLower().Contains("," + fn + ","))
                    {
                        row["nullable"] = 1;
                    }
                }
            }
            IList<Component> columns = ToColumns(dt, selfEdit, module);
            List<object> rightMenu = null;
            GridPanel main = new GridPanel()
            {
                columns = columns,
                RightMenu = GetRightMenu(PublicUtil.GetBillConMenuKey(Entities.Enums.BillMenuEnum.BillDetail) + module.ModuleId, 0, ref rightMenu)
            };
            string lastsql = "";
            // Both the module's IdValue and the caller's idVal must be set, so a new bill whose
            // number was just generated takes the else branch.
            if (!string.IsNullOrEmpty(module.IdValue) && !string.IsNullOrEmpty(idVal))
            {
                // The filter is a JSON-like literal: IdField BillNo with IdValue B001 gives
                // {BillNo:'B001'}.
                lastsql = DealQuerySql(module.DetailSql, string.Format("{{{0}:'{1}'}}", module.IdField, module.IdValue));
            }
            else if (module.PopBtn != null)
            {
                // For a new bill opened from a context-menu button, that button's dllpar9 SQL,
                // when non-empty, supplies the initial detail rows.
                lastsql = module.PopBtn.dllpar9;
                if (!string.IsNullOrEmpty(lastsql))
                {
                    main.data = dbOperator.ExecuteDataTable(lastsql, true).ToHashTable();
                }
            }
            return main;
        }

        /// <summary>
        /// Delegates to dataImpl; stepCode defaults to empty.
        /// </summary>
        public virtual BillStateEn GetBillState(Module module, string stepCode = "")
        {
            return dataImpl.GetBillState(module, stepCode);
        }

        /// <summary>
        /// Returns the detail rows for idValue, or a response with success left unset when the
        /// module is not found.
        /// </summary>
        public virtual BaseResponse GetBillDetailData(string moduleId, string idValue)
        {
            BaseResponse res = new BaseResponse();
            BillModule module = GetBillModule(moduleId, MenuId);
            if (module == null)
                return res;
            string lastsql = DealQuerySql(module.DetailSql, string.Format("{{{0}:'{1}'}}", module.IdField, idValue));
            DataTable styles = null;
            Func<DataRow, Hashtable> func = null;
            // Styles are looked up under the bill-detail menu key plus Fromkey, and the row
            // styling function is passed only when that table has rows.
            styles = GetStyles(PublicUtil.GetBillConMenuKey(Entities.Enums.BillMenuEnum.BillDetail) + module.Fromkey);
            func = row => FillStyles(row, styles);
            res.data = dbOperator.ExecuteDataTable(lastsql, true).ToHashTable(null, null, (styles != null && styles.Rows.Count > 0) ? func : null);
            res.success = true;
            return res;
        }
    }
}
