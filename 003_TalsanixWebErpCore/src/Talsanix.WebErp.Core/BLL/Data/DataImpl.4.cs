using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.Entities;

namespace Talsanix.WebErp.Core.BLL.Data
{
    /// <summary>
    /// 数据块: 公用判断、审核明细、系统设置、角色用户
    /// </summary>
    public partial class DataImpl : OptBaseImpl
    {
        #region 公用判断
        /// <summary>
        /// 存储过程是否存在
        /// </summary>
        public bool IsExitPro(string proName)
        {
            return ExistsProcedure(proName);
        }

        /// <summary>
        /// SQL 是否查到数据
        /// </summary>
        public bool IsExitRow(string sql, List<DbParameter> pms)
        {
            return dbOperator.ExecuteDataTable(sql, (pms ?? new List<DbParameter>()).ToArray()).Rows.Count > 0;
        }

        /// <summary>
        /// 用户表是否存在
        /// </summary>
        public bool HasExistsTable(string tabName)
        {
            return StructUtil.ToInt32(dbOperator.ExecuteScalar("select count(1) from sysobjects where id=object_id(@tab) and xtype='U'",
                dbOperator.GetParameter("@tab", tabName, DbType.String))) > 0;
        }

        /// <summary>
        /// 逗号分隔的值转成 in (...) 的参数列表, 参数加入 pms; 没有值时返回空串
        /// </summary>
        /// <param name="csv">逗号分隔的值</param>
        /// <param name="paramName">参数名前缀</param>
        /// <param name="pms">参数集合</param>
        public string BuildCsvInClause(string csv, string paramName, List<DbParameter> pms)
        {
            var vals = (csv ?? "").Split(',').Select(v => v.Trim()).Where(v => v != "").Distinct().ToList();
            var names = new List<string>();
            for (int i = 0; i < vals.Count; i++)
            {
                string name = "@" + paramName + "_" + i;
                names.Add(name);
                pms.Add(dbOperator.GetParameter(name, vals[i], DbType.String));
            }
            return string.Join(",", names);
        }
        #endregion

        #region 审核明细
        /// <summary>
        /// 审核界面的附加明细页签 (id&gt;0 时取指定页签)
        /// </summary>
        public DataTable GetAuditInfoDetails(string moduleId, string stepCode, int id)
        {
            return GetAuditAttachTabs(moduleId, stepCode, id);
        }

        /// <summary>
        /// 审核附加明细页签的列
        /// </summary>
        public DataTable GetAuditInfoDetailColumns(string attachId)
        {
            return GetAuditAttachFields(attachId);
        }

        /// <summary>
        /// 基础模块审核步骤要显示的明细
        /// </summary>
        public DataTable GetAuditBaseDetails(string moduleId, string stepCode)
        {
            return GetAuditDetailFlowTabs(moduleId, stepCode);
        }

        /// <summary>
        /// 审核窗口大小(模块布局)
        /// </summary>
        public DataTable GetAuditWindowSize(string moduleId)
        {
            return GetModuleLayout(moduleId);
        }

        /// <summary>
        /// 审核步骤表格列
        /// </summary>
        public DataTable GetAuditStepColumns(string moduleId, string stepId, string stepCode, string userId, bool isBase)
        {
            return GetAuditGridColumns(moduleId, stepId, stepCode, userId, isBase);
        }

        /// <summary>
        /// 审核步骤移动端卡片列
        /// </summary>
        public DataTable GetAuditStepColumnCards(string moduleId, string stepCode, bool isBase)
        {
            return GetMobileListFields(moduleId, stepCode, isBase);
        }

        /// <summary>
        /// 流程图步骤是否显示: 已经过的步骤总显示; 设置了显示条件(stepcond)的未经过步骤, 按当前记录计算条件
        /// </summary>
        /// <param name="row">流程步骤</param>
        /// <param name="module">模块</param>
        /// <param name="idValue">记录主键值</param>
        /// <param name="curTab">当前记录</param>
        public bool IsFlowStepShown(DataRow row, ModuleBase module, string idValue, DataTable curTab)
        {
            if (StructUtil.ToInt32(DataTableUtil.Get(row, "stepover", -1)) >= 0) return true;
            string cond = DataTableUtil.Get(row, "stepcond", "") + "";
            if (string.IsNullOrWhiteSpace(cond) || curTab == null || curTab.Rows.Count == 0) return true;
            DataRow rec = curTab.Rows[0];
            cond = Regex.Replace(cond, @"\{(\w+)\}", m =>
            {
                object v = rec.Table.Columns.Contains(m.Groups[1].Value) ? rec[m.Groups[1].Value] : null;
                return v == null || v == DBNull.Value ? "null" : "'" + v.ToString().Replace("'", "''") + "'";
            });
            return StructUtil.ToBoolean(EvalCond(cond));
        }
        #endregion

        #region 系统设置
        /// <summary>
        /// 系统的 OA 地址 (p_systemtab.OAUrl)
        /// </summary>
        public string GetSystemOAUrl()
        {
            return dbOperator.ExecuteScalar("select top 1 OAUrl from p_systemtab", true) + "";
        }

        /// <summary>
        /// 系统的附件目录 (p_systemtab.AttcPath)
        /// </summary>
        public string GetSystemAttcPath()
        {
            return dbOperator.ExecuteScalar("select top 1 AttcPath from p_systemtab", true) + "";
        }

        /// <summary>
        /// 账套列表
        /// </summary>
        public DataTable GetSysdbGroup()
        {
            return dbOperator.ExecuteDataTable("select * from p_sydbGroupTab order by id", true);
        }

        /// <summary>
        /// 默认账套编号 (缓存)
        /// </summary>
        public static int? DefaultServerId { get; set; }

        /// <summary>
        /// 默认账套编号: 设为默认的账套, 没有设置时取第一个账套
        /// </summary>
        public int GetDefaultServerId()
        {
            return StructUtil.ToInt32(dbOperator.ExecuteScalar("select top 1 id from p_sydbGroupTab order by isnull(isDefault,0) desc, id", true));
        }

        /// <summary>
        /// 系统的 MRP 类型 (p_systemtab.mrpType)
        /// </summary>
        public int? GetMrpType()
        {
            object val = dbOperator.ExecuteScalar("select top 1 mrpType from p_systemtab", true);
            return val == null || val == DBNull.Value ? (int?)null : StructUtil.ToInt32(val);
        }

        /// <summary>
        /// 明细模块(fromkey)的查询语句
        /// </summary>
        public string GetFormSql(string fromkey)
        {
            return dbOperator.ExecuteScalar("select top 1 DetailSql from p_systemdlltabdetail where formkey=@formkey",
                dbOperator.GetParameter("@formkey", fromkey, DbType.String)) + "";
        }

        /// <summary>
        /// 基础模块配置行 (p_systemdlltab 及其菜单)
        /// </summary>
        private DataTable GetDataTable(string moduleCode)
        {
            return dbOperator.ExecuteDataTable(@"select dll.*, m.MenuId menuid, m.MenuCaption menuname from p_systemdlltab dll
                left join p_formmenuconfigtab m on m.UrlParams=dll.DllCoid and isnull(m.UseFlag,1)=1
                where dll.DllCoid=@menuCode", dbOperator.GetParameter("@menuCode", moduleCode, DbType.String));
        }
        #endregion

        #region 角色用户、打印
        /// <summary>
        /// 按姓名(拼音)、工号查询在职员工
        /// </summary>
        public DataTable GetUsers(string name, string code)
        {
            return GetEmployees(name ?? "", code ?? "");
        }

        /// <summary>
        /// Word 打印模板下载次数加一
        /// </summary>
        public int AddDownloadCount(string moduleId, string ids)
        {
            var pms = new List<DbParameter>();
            string inClause = BuildCsvInClause(ids, "printId", pms);
            if (string.IsNullOrEmpty(inClause)) return 0;
            pms.Add(dbOperator.GetParameter("@tab", moduleId, DbType.String));
            return dbOperator.ExecuteNonQuery(string.Format("update p_systemwebPrint set downloadCount=isnull(downloadCount,0)+1 where tab=@tab and id in ({0})", inClause), pms.ToArray());
        }
        #endregion
    }
}
