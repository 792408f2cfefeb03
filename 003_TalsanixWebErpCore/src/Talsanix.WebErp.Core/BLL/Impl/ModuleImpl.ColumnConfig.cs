/*
 * Serves module column, style, right-click menu and search-condition definitions for the current
 * user, mostly by passing calls through to dataImpl with user.UserId and user.UserName added. The
 * column getters turn the fetched DataTable rows into components through ToColumns, and GetColumns
 * first works on a copy so it can change a field type. Search conditions come either from stored
 * rows or from a fixed in-memory audit table. They are turned into fields by util.CreateControl,
 * reduced to unique visible fields and followed by a search button. Menu conditions are run
 * through util.EvalCond only when they begin with an @select token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Talsanix.Web.Core.Entities;
using Talsanix.Data.ADO;
using Talsanix.WebErp.Core.Entities;
using System.Data;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using System.Collections;
using System.Text.RegularExpressions;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// 获取表样记录
        /// </summary>
        [Logger]
        public DataTable GetStyles(String fromkey)
        {
            DataTable rows = dataImpl.GetStyles(fromkey);
            return rows;
        }

        /// <summary>
        /// 获取列记录
        /// </summary>
        [Logger]
        public DataTable GetColumnRows(string moduleId, int id = 0)
        {
            // id defaults to 0 and is passed on unchanged. The user's id and name go with the call
            // so the data layer can pick per-user column rows.
            DataTable rows = dataImpl.GetMainColumns(moduleId, user.UserId, user.UserName, id);
            return rows;
        }

        /// <summary>
        /// 获取明细模块列记录
        /// </summary>
        [Logger]
        public DataTable GetBaseDetailColumnRows(string fromkey, int id = 0)
        {
            DataTable rows = dataImpl.GetBaseDetailColumnRows(fromkey, user.UserId, user.UserName, id);
            return rows;
        }

        /// <summary>
        /// 列记录
        /// </summary>
        [Logger]
        public DataTable GetFieldColumnRows(string moduleCode, string fieldId, int id = 0)
        {
            DataTable rows = dataImpl.GetFieldColumnRows(moduleCode, fieldId, user.UserId, user.UserName, id);
            return rows;
        }

        /// <summary>
        /// 获取审核查询行记录
        /// </summary>
        [Logger]
        public DataTable GetAuditSearchRows()
        {
            //生成假数据表
            var rows = new DataTable();

            // These column names are the ones GetCondition hands to util.CreateControl when
            // auditFlag is non-zero.
            rows.Columns.Add(new DataColumn("id", typeof(Int32)));//字段ID
            rows.Columns.Add(new DataColumn("fieldtype", typeof(Int32)));//字段类型
            rows.Columns.Add(new DataColumn("fieldname", typeof(String)));//字段名称
            rows.Columns.Add(new DataColumn("fieldcaption", typeof(String)));//字段说明
            rows.Columns.Add(new DataColumn("dataformat", typeof(String)));//字段格式
            rows.Columns.Add(new DataColumn("wherecond", typeof(String)));//查询条件
            rows.Columns.Add(new DataColumn("controltop", typeof(Int32)));//控件顶部位置
            rows.Columns.Add(new DataColumn("controlwidth", typeof(Int32)));//控件宽度

            //begin 开始日期 日期型
            rows.Rows.Add(new object[] { 1, 4, "begin", "开始日期", "yyyy-MM-dd", " and bv.CreateDate>='{value}'", 5, 170 });
            //end  结束日期 日期型
            rows.Rows.Add(new object[] { 2, 4, "end", "结束日期", "yyyy-MM-dd", " and bv.CreateDate<='{value}'", 5, 170 });
            //billid 申请表文本型
            rows.Rows.Add(new object[] { 3, 0, "billid", "模糊查询", "", " and bv.billid like '%{value}%'", 5, 170 });

            return rows;
        }

        /// <summary>
        /// 获取右键菜单行记录
        /// </summary>
        [Logger]
        public DataTable GetRightMenuRows(string fromkey, int menutype, int menuid = 0)
        {
            DataTable rows = dataImpl.GetRightMenuRows(fromkey, menutype, user.UserName, menuid);
            return rows;
        }

        /// <summary>
        ///  评估菜单条件
        /// </summary>
        /// <param name="menuId"></param>
        /// <param name="record"></param>
        /// <param name="leftRecord"></param>
        /// <returns></returns>
        [Logger]
        public object EvalRightMenuCond(int menuId, Hashtable record, Hashtable leftRecord)
        {
            if (menuId <= 0)
                return false;

            // An empty fromkey and menutype 0 are passed along with the positive menuId, and only
            // the first row returned is read.
            var rightMenuRows = this.GetRightMenuRows("", 0, menuId);
            if (rightMenuRows == null || rightMenuRows.Rows.Count == 0)
                return false;

            string menuCond = (rightMenuRows.Rows[0]["menucond"]?.ToString() ?? "").Trim();
            // Because of \b, "@select x" or "@SELECT x" passes but "@selection" fails. Anything
            // else, including an empty or null menucond, yields false without evaluation.
            if (!Regex.IsMatch(menuCond, "^@select\\b", RegexOptions.IgnoreCase))
                return false;

            // A null record becomes an empty Hashtable, while leftRecord is handed over as given.
            return util.EvalCond(menuCond, record ?? new Hashtable(), leftRecord).ToBoolean();
        }

        [Logger]
        public virtual BaseResponse GetCondition(String moduleId, string detailId)
        {
            var resp = new BaseResponse();
            string conkey = "";
            // A non-empty detailId wins over moduleId, and its key is the detail's Fromkey plus
            // "_Cond", so "Order" gives "Order_Cond". An unknown detail leaves the key empty.
            if (!string.IsNullOrEmpty(detailId))
            {
                var detail = this.GetBaseDetailModuel(detailId.ToInt32());
                if (detail != null)
                {
                    conkey = detail.Fromkey + "_Cond";
                }
            }
            else
            {
                var module = this.GetBaseModule(moduleId, this.MenuId);
                conkey = module.CondKey;
            }

            // With no key the response keeps its defaults, so success is not set.
            if (string.IsNullOrEmpty(conkey))
            {
                return resp;
            }
            // success is set even when GetCondition finds no rows and data is null.
            resp.data = this.GetCondition(conkey);
            resp.success = true;
            return resp;
        }

        [Logger]
        public virtual object GetCondition(String conkey, int auditFlag = 0)
        {
            // Any non-zero auditFlag ignores the stored rows and uses the fixed audit table,
            // though conkey still goes to CreateControl.
            var rows = auditFlag == 0 ?
                dataImpl.GetCondition(conkey) :
                    this.GetAuditSearchRows();

            if (rows != null && rows.Rows.Count > 0)
            {
                var list = new List<Component>();

                var fields = this.util.CreateControl(rows, null, this.WindowsDirver, conkey).Where(@field => @field.disabled2 == false).ToList<Field>();

                IList<Field> uniFields = new List<Field>();
                // exists is cleared when a kept field already has the same name, so the first kept
                // field of a name wins. Only kept fields are compared, so a hidden or zero-width
                // first copy does not block a later visible one.
                foreach (var field in fields)
                {
                    bool exists = true;
                    foreach (var uField in uniFields)
                    {
                        if (uField.name == field.name)
                        {
                            exists = false;
                        }
                    }
                    if (exists && field.hidden == false && field.width > 0)
                    {
                        uniFields.Add(field);
                    }

                }

                foreach (var field in uniFields)
                {
                    field.issearchcontrol = true;
                    field.allowBlank = field.allowBlank;
                    // A height of 0 falls back to 21.
                    if (field.height == 0)
                    {
                        field.height = 21;
                    }
                }
                list.AddRange(uniFields);
                // The search button is added after all the fields, so it is always last in the
                // list.
                list.Add(new Button(null) { text = "搜索", width = 70, handler = "OnSearch", formBind = true });

                return list;
            }

            return null;
        }

        /// <summary>
        /// 获取列
        /// </summary>
        /// <param name="moduleId">模块Id</param>
        /// <param name="selfEdit">是否自编辑</param>
        /// <returns></returns>
        [Logger]
        public IList<Component> GetColumns(String moduleId, Boolean selfEdit)
        {
            var rows = this.GetColumnRows(moduleId);
            if (rows != null && rows.Rows.Count > 0)
            {
                // Copying into a new table lets the fieldtype change below act on the copy rather
                // than on the table handed back by GetColumnRows. An empty table is used as is.
                rows = rows.Rows.Cast<DataRow>().CopyToDataTable();
            }

            // Only the first row whose fieldtype reads as 3 is switched to 1, and any further such
            // rows stay unchanged.
            var rowApprove = rows.Rows.Cast<DataRow>()
                .Where(row => row.Get("fieldtype", (Object)null).ToInt32() == 3).FirstOrDefault();
            if (rowApprove != null)
            {
                rowApprove["fieldtype"] = 1;
            }

            return this.ToColumns(rows, selfEdit);
        }

        [Logger]
        public IList<Component> GetBaseDetailColumns(String formkey)
        {
            var rows = this.GetBaseDetailColumnRows(formkey);
            // Detail and field columns skip the fieldtype rewrite and always call ToColumns with
            // selfEdit false.
            return this.ToColumns(rows, false);
        }

        [Logger]
        /// <summary>
        /// 获取模块列设置
        /// </summary>
        /// <param name="moduleCode"></param>
        /// <param name="fieldId"></param>
        /// <returns></returns>
        public IList<Component> GetFieldColumns(String moduleCode, String fieldId)
        {
            var rows = this.GetFieldColumnRows(moduleCode, fieldId);
            return this.ToColumns(rows, false);
        }
    }
}
