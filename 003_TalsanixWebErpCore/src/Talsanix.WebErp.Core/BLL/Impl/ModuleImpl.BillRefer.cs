/*
 * Builds and runs the SQL behind a bill's scan lookup, its list of reference sources, reference
 * data, pending audit items and source-data pickers, plus new bill numbers and a bill-number
 * existence check. Most queries start from SQL text stored on a module or reference record. Search
 * conditions decoded from the JSON in pams are merged in, and an optional extra filter is spliced
 * in through SqlAnalyzer.InsertWhere under the "$where" key. The list methods then page the query
 * with the shared startsize and pageSize fields and copy the out field tot into the response. Each
 * method returns a BaseResponse whose success stays at its default unless the query ran.
 */
using Talsanix.Data.ADO;
using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Resource;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Talsanix.WebErp.Core.Entities;
using System.Web;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region IModuleImpl Members

        /// <summary>
        /// 获得扫描内容
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public virtual BaseResponse GetBillDetailScanData(string moduleId, string scanValue)
        {
            var ret = new BaseResponse();
            var module = GetBillModule(moduleId, MenuId);
            // A missing module or empty ScanSql returns early with only the resource message key
            // set.
            if (module == null || string.IsNullOrEmpty(module.ScanSql))
            {
                ret.msg = ResourceKeys.ScanSqlIsNull;
                return ret;
            }
            // Each parameter name GetParamValue finds in ScanSql is keyed in lower case, and every
            // one of them is bound to the same scanValue.
            var pms = PublicUtil.GetParamValue(module.ScanSql).ToDictionary(p => p.ToLower(), p => scanValue);

            string sql = DealQuerySql(module.ScanSql, pms);
            // The scan query is not paged, so every matching row is returned.
            ret.data = dbOperator.ExecuteDataTable(sql);
            ret.success = true;
            return ret;
        }

        /// <summary>
        /// 获得参照菜单列表
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public virtual BaseResponse GetBillReferList(string moduleId)
        {
            var ret = new BaseResponse();
            var module = GetBillModule(moduleId, MenuId);
            // Keeps sources for the module's Fromkey whose UseFlag is 0 or null and whose
            // OperPurview is empty or holds the user id as a whole comma item. For OperPurview
            // "3,12", user 12 matches because ",12," is in ",3,12,", but user 1 does not, because
            // ",1," is not there.
            string sql = @"SELECT id,sourcename name FROM T_SystemBillSourceTab WHERE UnionKey=@unionKey AND isnull(UseFlag,0)=0 AND (isnull(OperPurview,'')='' OR CHARINDEX(','+CAST(@userId AS VARCHAR)+',',','+OperPurview+',')>0) ORDER BY OrderId";
            var dt = dbOperator.ExecuteDataTable(sql, new DbParameter[] {
                dbOperator.GetParameter("@unionKey", module.Fromkey, System.Data.DbType.String),
                dbOperator.GetParameter("@userId", user.UserId)
            });
            ret.data = dt;
            ret.success = true;
            
            return ret;
        }

        /// <summary>
        /// 获得单据参照
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual BillRefer GetBillRefer(int id)
        {
            // id is an int, so it is formatted straight into the query text.
            string sql = string.Format("SELECT * FROM T_SystemBillSourceTab WHERE id={0} ", id);
            var dt = dbOperator.ExecuteDataTable(sql);
            if (dt.Rows.Count > 0)
            {                
                return new BillRefer(dt.Rows[0]);
            }
            // Returns null when no row has this id, which callers such as GetBillReferData check.
            return null;
        }

        /// <summary>
        /// 获得单据参照的数据
        /// </summary>
        /// <param name="detailId"></param>
        /// <param name="pams"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public virtual BaseResponse GetBillReferData(int detailId, string pams, string where)
        {
            var ret = new BaseResponse();
            var module = GetBillRefer(detailId);
            // An unknown refer id or an empty DataSql yields an empty response with success unset.
            if (module == null) return ret;
            string sql = module.DataSql;
            if (string.IsNullOrEmpty(sql)) return ret;
            Hashtable ht = null;
            if (!string.IsNullOrEmpty(pams))
            {
                // If pams decodes to something other than a Hashtable, ht stays null and no search
                // values are applied.
                ht = JSON.Decode(pams) as Hashtable;
            }
            // The user is resolved into the stored SQL before the CondKey search conditions are
            // merged in.
            sql = PublicUtil.ReqSqlPms(null, null, sql, PmType.current, user);
            sql = ReqSearchCondition(module.CondKey, sql, ht, null);
            if (!string.IsNullOrEmpty(where))
            {
                var wh = new Dictionary<string, string>() {
                    { "$where", where }
                };
                sql = new SqlAnalyzer(sql).InsertWhere(wh);
            }
            // The page is cut with startsize and pageSize; the total row count comes back through
            // tot.
            ret.data = dbOperator.ExecuteDataTable(sql, startsize, pageSize, out tot).ToHashTable();
            ret.tot = tot;
            ret.success = true;
            return ret;
        }

        public virtual BaseResponse GetAuditData(string moduleId, string pams, string where)
        {
            // Lists bills of one menu code whose OverFlag is below 4 (null counts as 0) and whose
            // AuditPurview holds the user name as a whole comma item, newest first, with a
            // ready-made message in ndesc.
            string sql = @"SELECT smt.*, sm.AppDefaultImage url, bv.MenuName  ntitle,bv.BillID,'您有一张'+bv.MenuName+'['+bv.billid+']需要审批！' ndesc,convert(varchar(20),bv.CreateDate,20) ndate  FROM V_GetBillStateView bv
                                            left join T_systemmenutab sm on bv.menucode=sm.menucode
                                            left join V_GetAppBaseModuleView smt on bv.menucode=smt.menucode
                                            WHERE ISNULL(OverFlag,0)<4 AND CHARINDEX(','+@userName+',',','+ISNULL(AuditPurview,'')+',')>0 and bv.menucode=@menucode order by bv.CreateDate desc";
            var ret = new BaseResponse();
            Hashtable ht = null;
            if (!string.IsNullOrEmpty(pams))
            {
                ht = JSON.Decode(pams) as Hashtable;
            }
            // The searchable fields come from GetAuditSearchRows instead of a module key.
            sql = ReqSearchCondition(GetAuditSearchRows(), sql, ht, null);
            if (!string.IsNullOrEmpty(where))
            {
                var wh = new Dictionary<string, string>() {
                    { "$where", where }
                };
                sql = new SqlAnalyzer(sql).InsertWhere(wh, true);
            }
            // The parameters are bound only after the conditions are merged, so the final SQL must
            // still contain @menucode and @userName.
            ret.data = dbOperator.ExecuteDataTable(sql, new DbParameter[] {
                dbOperator.GetParameter("@menucode", moduleId),
                dbOperator.GetParameter("@userName", user.UserName)
            }, startsize, pageSize, out tot).ToHashTable();
            ret.tot = tot;
            ret.success = true;
            return ret;
        }
        /// <summary>
        /// 获得单据源数据
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="sourceId"></param>
        /// <param name="pams"></param>
        /// <param name="w"></param>
        /// <returns></returns>
        public virtual BaseResponse GetBillSourceData(string moduleId, string sourceId, string pams, string w, string leftRecords, bool isDetail = false)
        {
            var ret = new BaseResponse();
            Hashtable ht = null;
            ArrayList al = new ArrayList();
            // Only the first source module that matches moduleId and sourceId is used.
            var module = GetBillSourceModule(moduleId, sourceId, "", true).FirstOrDefault();
            if (!string.IsNullOrEmpty(pams))
            {
                ht = JSON.Decode(pams) as Hashtable;
            }
            if (!string.IsNullOrEmpty(leftRecords))
            {
                // A single JSON object is wrapped as an array, so {"id":"A1"} becomes
                // [{"id":"A1"}].
                if (!leftRecords.StartsWith("[")) leftRecords = string.Format("[{0}]", leftRecords);
                al = JSON.Decode(leftRecords) as ArrayList;
            }

            // Without a module the response comes back empty with success unset.
            if (module != null)
            {
                // Detail mode takes DetailSql, otherwise MasterSql; null becomes empty, and the
                // whole text, string literals included, is lower-cased.
                string sql = ((isDetail ? module.DetailSql : module.MasterSql) ?? "").ToLower();
                DataTable dtStyle = null;
                Func<DataRow, Hashtable> func = null;

                if (!isDetail)
                {
                    // Sources of type 1 skip the Fromkey search conditions on the master query.
                    if (module.SourceType != 1)
                    {
                        sql = ReqSearchCondition(module.Fromkey, sql, ht, null);
                    }
                    // Each #...# span, matched non-greedily across lines, becomes 1=1, so "where
                    // #a between b# and x=1" turns into "where 1=1 and x=1".
                    sql = new Regex(@"(#)(.|\n)*?(#)").Replace(sql, "1=1");//#between #
                    sql = PublicUtil.ReqSqlPms(null, null, sql, PmType.current, user);
                    //获得样式表
                    dtStyle = GetStyles(PublicUtil.GetBillConMenuKey(BillMenuEnum.BillSource) + module.Fromkey);
                    func = row => FillStyles(row, dtStyle);//赋值样式
                }
                else if (module.SourceType == 1)
                {
                    #region 详细选择

                    var css = new Dictionary<string, string>();                        
                    var cond = dataImpl.GetCondition(module.Fromkey);
                    //获得样式表
                    dtStyle = GetStyles(PublicUtil.GetBillConMenuKey(BillMenuEnum.BillSourceDetail) + module.Fromkey);
                    func = row => FillStyles(row, dtStyle);//赋值样式
                    // Condition rows defined for Fromkey take precedence; otherwise each ht key
                    // made only of word characters and dots becomes a prefix filter.
                    if (cond.Rows.Count > 0)
                    {
                        sql = ReqSearchCondition(cond, sql, ht, null);
                    }
                    else if (ht != null)
                    {
                        foreach (DictionaryEntry de in ht)
                        {
                            if (!Regex.IsMatch(de.Key?.ToString() ?? "", @"^[\w\.]+$")) continue;
                            // Single quotes are doubled, so key "t.code" with value "O'B" gives "
                            // and t.code like 'O''B%'".
                            css[de.Key?.ToString()??""] = string.Format(" and {0} like '{1}%'", de.Key, de.Value?.ToString().Replace("'", "''"));
                        }
                    }
                    if (al != null && al.Count > 0)
                    {
                        string str = "";
                        // Matches the pattern "<IdField> like '{<IdField>}%'" with any spaces
                        // between the words, in any case.
                        Regex r = new Regex(string.Format(@"{0}\ +like\ +'{{{0}}}%'", module.IdField), RegexOptions.Multiline | RegexOptions.IgnoreCase);//替换#{字段名}%模式
                        ArrayList al2 = new ArrayList();
                        foreach (Hashtable kv in al)
                        {
                            al2.Add(kv[module.IdField]?.ToString().Replace("'", "''"));
                        }
                        // With IdField billid, two left records A1 and A2 give "billid in
                        // ('A1','A2')", and one record gives "billid like 'A1%' ".
                        str = string.Format(al.Count > 1 ? "{0} in ('{1}')" : "{0} like '{1}%' ", module.IdField, ListUtil.SJoin(al2, "','"));
                        sql = r.Replace(sql, str);
                    }
                    if (css.Count > 0) sql = new SqlAnalyzer(sql).InsertWhere(css);                        
                    // Parameters are filled from the first left record, and no user is passed
                    // here.
                    sql = PublicUtil.ReqSqlPms((al != null && al.Count > 0) ? al[0] as Hashtable : null, null, sql, PmType.current, null);

                    #endregion
                }
                else
                {
                    // Detail queries of other source types fill parameters from the first left
                    // record and the current user.
                    sql = PublicUtil.ReqSqlPms((al != null && al.Count > 0) ? al[0] as Hashtable : null, null, sql, PmType.current, user);
                }
                if (!string.IsNullOrEmpty(w))
                {
                    var wh = new Dictionary<string, string>() {
                    { "$where", w }
                    };
                    sql = new SqlAnalyzer(sql).InsertWhere(wh, false, false, true);
                }
                // The first left record is passed to DealQuerySql as its parameter source.
                sql = DealQuerySql(sql, null, (al != null && al.Count > 0) ? al[0] as Hashtable : null, null);

                ret.data = dbOperator.ExecuteDataTable(sql, startsize, pageSize, out tot).ToHashTable(null, null, (dtStyle != null && dtStyle.Rows.Count > 0) ? func : null);
                ret.tot = tot;
                ret.success = true;
            }
            return ret;
        }

        #endregion

        #region new billNo

        /// <summary>
        /// 取新单据NO
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public virtual string GetNewBillNo(string moduleId)
        {
            string billno = string.Empty;
            // Calls P_create_billdocumentPr with the module id, seeding its output variable with
            // the user id, and reads the first column of the first row of the returned table.
            string sql = @"DECLARE @oValue VARCHAR(100) set @oValue=CAST(@userId AS VARCHAR(100)) EXEC P_create_billdocumentPr @moduleId,@oValue OUTPUT;";
            var dt = dbOperator.ExecuteDataTable(sql, new DbParameter[] {
                dbOperator.GetParameter("@moduleId", moduleId, System.Data.DbType.String),
                dbOperator.GetParameter("@userId", user.UserId)
            });
            // Returns an empty string when the batch returns no rows.
            if (dt != null && dt.Rows.Count > 0)
            {
                billno = dt.Rows[0][0].ToString();
            }
            return billno;
        }

        public virtual bool ExistBillNo(BillModule module, string billno)
        {
            // The table and id field names come from the module and are formatted into the text,
            // while the bill number is bound as @billno.
            string sql = string.Format(@"select count(1) from {0} where {1}=@billno", module.MasterTable, module.IdField);
            return StructUtil.ToInt32(dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@billno", billno, System.Data.DbType.String))) > 0;
        }


        #endregion
    }
}
