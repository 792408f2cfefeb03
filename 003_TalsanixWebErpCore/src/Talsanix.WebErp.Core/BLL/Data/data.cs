using System;
using System.Collections.Generic;
using System.Linq;
using Talsanix.Web.Core.Entities;
using System.Data;
using Talsanix.WebErp.Core.Entities;
using System.Data.Common;
using Talsanix.WebErp.Core.Util;
using Talsanix.Web.Core.Util;
using System.Collections;
using System.IO;
using System.Web;
using Talsanix.Web.Core.Attributes;
using Talsanix.WebErp.Core.Aspect;
using System.Data.SqlClient;

namespace Talsanix.WebErp.Core.BLL.Data
{
    public partial class DataImpl : Impl.OptBaseImpl
    {
        /// <summary>
        /// 调用存储
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="module"></param>
        /// <param name="stateEn"></param>
        /// <param name="pms"></param>
        /// <returns></returns>
        [Transaction("匿名")]
        public virtual BaseResponse ExecSelectOperStore(string storeName, Module module, BillStateEn stateEn, List<DbParameter> pms)
        {
            var r = new BaseResponse();
            bool haveConfirm = false;
            var msg = dbOperator.GetParameter("@msg", "", DbType.String, 2000, ParameterDirection.Output);
            var rt = dbOperator.GetParameter("@return", -1, DbType.Int32, 4, ParameterDirection.ReturnValue);
            pms.Add(msg);
            pms.Add(rt);
            DbParameter nextSelectStepCode;
            DbParameter nextSelectStepOper;
            nextSelectStepCode = dbOperator.GetParameter("@nextSelectStepCode", "", DbType.String, 2000, ParameterDirection.InputOutput);
            nextSelectStepOper = dbOperator.GetParameter("@nextSelectStepOper", "", DbType.String, 2000, ParameterDirection.InputOutput);
            if (dbOperator.GetStoreParams(storeName).Any(p => p.ParameterName.ToLower() == "@selectconfirmflag"))
            {
                haveConfirm = true;
                var selectConfirmFlag = dbOperator.GetParameter("@selectConfirmFlag", 0, DbType.Int32);
                if (stateEn != null)
                {
                    nextSelectStepCode = dbOperator.GetParameter("@nextSelectStepCode", stateEn.nextSelectStepCode ?? "", DbType.String, 2000, ParameterDirection.InputOutput);
                    if (stateEn.selectConfirmFlag == 1)
                    {
                        selectConfirmFlag = dbOperator.GetParameter("@selectConfirmFlag", stateEn.selectConfirmFlag, DbType.Int32);
                        nextSelectStepOper = dbOperator.GetParameter("@nextSelectStepOper", stateEn.nextSelectStepOper, DbType.String, 2000, ParameterDirection.InputOutput);
                    }
                }
                pms.Add(selectConfirmFlag);
                pms.Add(nextSelectStepCode);
                pms.Add(nextSelectStepOper);
            }
            DataSet ds = dbOperator.ExecuteDataSet(storeName, CommandType.StoredProcedure, pms.ToArray(), "table", true);

            var m = msg.Value.ToString();
            var n = Convert.ToInt32(rt.Value.ToString());
            r.data = n;
            //成功
            if (n == 1)
            {
                r.success = true;
                r.msg = LanguageUtil.Success;
                //也返回下一状态编码
                var go = GetBillState(module);
                if (go != null)
                {
                    r.other = new { flowState = go.StepCode };
                }
            }
            else if (n == -10 & haveConfirm)
            {
                //表示下一步需要确认提交操作
                r.success = true;
                r.other = n;
                var ms = "";
                var ss = (nextSelectStepOper.Value?.ToString() ?? "").Split(';');
                foreach (var s in ss)
                {
                    ms += ListUtil.SJoin(ListUtil.RemoveSameObj(s.Split(',')), ",") + ";";
                }
                //给前台返回下一步核准信息
                r.data = new
                {
                    id = module.ModuleId,
                    idValue = module.IdValue,
                    nextOper = 1,
                    nextSelectStepCode = nextSelectStepCode.Value?.ToString() ?? "",
                    nextSelectStepOper = ms,
                    nextSelectStepFlag = GetNextStepSelectInfo(module.ModuleId, stateEn),
                    nextSelectStepList = GetNextSelectStepList(module.ModuleId, nextSelectStepCode.Value?.ToString() ?? ""),
                    nextSelectOperList = GetNextSelectStepOperList(ms)
                };
            }
            else if (n == 99)
            {
                r.msg = m;
                //关闭窗体处理
                r.success = true;
                r.other = n;
            }
            else
            {
                r.data = n == 9 ? new { moduleId = module.ModuleId, idValue = module.IdValue } : null;//需要验证
                r.other = n;
                r.success = false;
                r.msg = (WebConfigUtil.Get("debug", "")).ToBoolean() ? string.Format("<p style='color:red;'>{0}</p>", m.Replace("\r", "<br />")) : m.Replace("\r", "<br />");
            }
            return r;
        }

        // 采购(gubuy)产品的单据表信息 (P_TableName); ERP 的单据配置见 DataImpl.GetBillModule (DataImpl.BillSource.cs 的 GetBillConfig). 不参与编译, 见 README
#if GUBUY
        /// <summary>
        /// 获取单据表信息
        /// </summary>
        /// <param name="moduleCode"></param>
        /// <returns></returns>
        public DataTable GetBillModule(string moduleCode, string menuId)
        {
            string sql = "select [Name] modulename,tab,Tm_ClassNO tmclassno from P_TableName where Tab=@tab";
            DataTable dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@tab", moduleCode, DbType.String));
            if (dt.Rows.Count == 0)
            {
                new ArgumentNullException(LanguageUtil.Translate("srv_data_module_not_found", moduleCode));
            }
            var r = dt;

            return r;
        }
#endif

        /// <summary>
        /// 获取源单列
        /// </summary>
        /// <param name="sourceId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public DataTable GetBillSourceColumns(string sourceId, string userId)
        {
            var sql = @"select s.name,s.tab,s.bantab dytab,d.bantab,'para1=gubuy&para2='+convert(varchar(10),dy.usrclass)+'&para3='+dy.tab dyurl from P_TableName s    
                left join p_pubrpsettab d on d.tab=@sourceId and d.ban=1  and charindex(','+rtrim(ltrim(convert(varchar(10),@userId)))+',',',' + mycontrol + ',')>0 and charindex('/billrelate.aspx',cusopurl)=0  
                left join p_pubrpsettab dy on dy.tab=s.bantab and dy.ban=1 and charindex(','+rtrim(ltrim(convert(varchar(10),@userId)))+',',','+mycontrol+',')>0 and charindex('/billrelate.aspx',cusopurl)=0  
                where s.[tab]=@sourceId  and s.[ban]=1 order by d.orderid";
            DataTable dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@sourceId", sourceId, DbType.String), dbOperator.GetParameter("@userId", userId, DbType.Int32));
            return dt;
        }

        /// <summary>
        /// 获取源单详细列
        /// </summary>
        /// <param name="sourceId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public DataTable GetBillSourceDetailColumns(string sourceId, string userId)
        {
            var sql = @"select dytab,a.Name name from p_pubrpsettab _s inner join p_tablename a on a.tab=_s._ban_dbcode where _s.tab=@sourceId and _s.ban=1 
                and charindex(','+rtrim(ltrim(convert(varchar(10),@userId)))+',',','+mycontrol+',')>0 and charindex('/billrelate.aspx',cusopurl)=0 and charindex('/grlist.aspx',cusopurl)=0 order by _s.orderid";
            DataTable dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@sourceId", sourceId, DbType.String), dbOperator.GetParameter("@userId", userId, DbType.Int32));
            return dt;
        }

        // 以下为采购(gubuy)产品的取数 (P_TableName、P_Step5deptab、viewebillcolumninfo 等表), ERP 调用 DataImpl.BillSource.cs 里的同职方法; 不参与编译, 见 README
#if GUBUY
        /// <summary>
        /// 单据字段
        /// </summary>
        /// <param name="moduleCode"></param>
        /// <param name="userId"></param>
        /// <param name="username"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DataTable GetBillDetailColumns(string moduleCode, string userId, string username, int id)
        {
            var sql = "select a.pr_length,a.jacol,a.pr_clientcontrol,b.ban,c.lastdate,+'#'+convert(varchar(20),a.tm_tagid)+'##'+convert(varchar(20),case when b.ban=2 then a.pr_clientcontrol else 1 end)+'#'+case when b.ban=2 and jacol<>'ban' then '111' else '' end+'###' fcol,@moduleCode tab,@userId userid,dychange from viewebillcolumninfo a left join p_pubrpsettab b on b.tab=@moduleCode and b.ban>1 left join P_tablename c on c.tab=a.tab where c.tab=b.bantab and a.tab=@moduleCode and jacol not in ('lsId')";
            sql += Entities.BaseOptEntity.GetExtendFieldSql(moduleCode, id);
            sql += " order by " + (moduleCode.IndexOf("fr") == 0 ? "exTb1orderid,exTb2orderid" : moduleCode.IndexOf("gu") == 0 ? "exTb1orderid,exTb2orderid" : moduleCode.IndexOf("cr") == 0 ? "inex,exTb1orderid,exTb2orderid" : "inex,orderid");
            var co = new DbParameter[5] { dbOperator.GetParameter("@moduleCode", moduleCode, DbType.String), dbOperator.GetParameter("@userId", userId, DbType.Int32), dbOperator.GetParameter("@username", username, DbType.String), dbOperator.GetParameter("@jId", id, DbType.Int32), dbOperator.GetParameter("ex", moduleCode + "_" + id, DbType.String) };
            DataTable dt = dbOperator.ExecuteDataTable(Talsanix.Web.Core.Util.WebConfigUtil.Get("productType", "com") == "com" ? sql : sql.Replace("pr_clientcontrol", "'-1'"), co);
            if (Talsanix.Web.Core.Util.WebConfigUtil.Get("productType", "com") == "com")
            {
                foreach (DataRow r in dt.Rows)
                {
                    if (r["tm_tagid"] == DBNull.Value) { continue; }
                    //允许修改
                    if (r["tm_tagid"].ToString() == "1" & r["ban"].ToString() == "3" &
                        moduleCode != "grstp" & moduleCode != "grgld" & moduleCode != "grgsf" & moduleCode != "grget" &
                        r["ban"].ToString() != "17" & r["pr_clientcontrol"].ToString() == "0")
                    {
                        r["pr_clientcontrol"] = 0;
                    }
                }
            }

            //默认值
            BillModuleBLL module = new BillModuleBLL(this.Bi);
            module.FillDefaultFieldData(new object[] { this, dt, id, moduleCode, userId, username });
            return dt;
        }
#endif

        /// <summary>
        /// 获取源单数据
        /// </summary>
        /// <param name="moduleCode"></param>
        /// <param name="id"></param>
        /// <param name="sourceType"></param>
        /// <returns></returns>
        public DataTable GetBillSource(string moduleCode, string id = "", string sourceType = "")
        {
            string sql = "";
            if (id != "")
            {
                sql = "select * from p_pubrpsettab where tab=@tab and charindex(@ban,ban)>0 and bantab<>@tabtmp order by orderid";
            }
            else
            {
                sql = @"if @ban='' begin
                select orderid,ban,bantab aliastab,bandesc alias,_ban_dbcode 'tab',cusopurl,0 billId from p_pubrpsettab where tab=@tab and ban=1 
                union select orderid,ban,bantab alias,bandesc alias,bandesc 'tab','' cusopurl,0 billId from p_pubrpsettab where tab=@tab and ban=2
                union select orderid,ban,bantab alias,bandesc alias,bandesc 'tab','' cusopurl,0 billId from p_pubrpsettab where tab=@tab and ban=3
                union select orderid,ban,Tab alias,Name alias,_ban_dbcode 'tab',cusopurl,0 billId from p_pubrpsettab where tab=@tab and ban=@app
                end 
                select orderid,ban,bantab alias,bandesc alias,bantab 'tab',cusopurl,0 billId from p_pubrpsettab where tab=@tab and ban=1 order by orderid";
            }
            DataTable dt = dbOperator.ExecuteDataTable(sql,
                dbOperator.GetParameter("@tab", moduleCode, DbType.String),
                dbOperator.GetParameter("@tabtmp", id, DbType.String),
                dbOperator.GetParameter("@ban", sourceType, DbType.String),
                dbOperator.GetParameter("@app", WebConfigUtil.Get("appBan", "6"), DbType.Int32)
                );
            return dt;
        }

        private void BuildParams(string[] ps, DbParameter param, SqlCommand cmd)
        {
            if (ps.Contains(param.ParameterName))
            {
                cmd.Parameters.Add(param);
            }
        }
        // 以下为采购(gubuy)产品的取数 (P_TableName、P_Step5deptab、viewebillcolumninfo 等表), ERP 调用 DataImpl.BillSource.cs 里的同职方法; 不参与编译, 见 README
#if GUBUY
        /// <summary>
        /// 获取单据源物料数据
        /// </summary>
        /// <param name="moduleCode"></param>
        /// <param name="ids"></param>
        /// <param name="sourceType">0或1或0,1获取。获取采购通知单和采购订单的数据</param>
        /// <param name="loginName"></param>
        /// <returns></returns>
        public DataTable GetBillSourceItem(string moduleCode, string ids, string sourceType = "0,1", string loginName = "")
        {
            string sql = @"declare @s nvarchar(4000)=''
                        declare @tmclassno varchar(10)=(select tm_classno from P_tablename where tab=@tab)
                        if @tmclassno not in ('grarr','grstp','grpur','repos','outpos','bulst','buret','budyc','dychk','grgld','grget','grbal','curst') begin
                        select iden,returnqty,#_billtotnumber,bigDiscount,wlid productId,errnum+wlcount qty,isnull(memo,'') memo,'' prId,jbprice price,mjbprice hsprice,'' hteId,tb.name produce,jb unit,tj tax,mem remark,qsnumber minPurQty,btm.ban bOrderId,status sStatus,operdate createTime,cjperson createPerson,span tbspan,span,td.colcount,ord.factqty execPurNum,wlname name,wlcode code,converttype,cvt_sourcetype,zdy1,cp_id,Model model,price2 price2,wlcount nbNum,wlxh xs,rtrim(pr_spec) guige,errnum pch,pr_memo baseMemo,deliverydate,memo2,trim(isnull(memo2,'')+';'+convert(varchar(50),deliverydate,23))+';0' as memo2mingxidate,departname from P_wuLiao left join B_gubuydetailtab td on td.id=@jid and td.ban=iden and fid=wlid
                        left join P_wlzdytab zdy on zdy.zdyid=wlzdy1 left join P_tabledytab tb on tb.dytb=wlproducer 
                        left join (
                        select cid,max(id) id from (
                        select cid,max(reday) id,'gucate' tab from B_gucatetab where cvt_sourcetype=@sourceType and purauditstate&384>0 and cid in(@ids) group by cid
                        union all
                        select cid,max(btmid) id,'gubuy' tab from B_gubuytab where cvt_sourcetype=@sourceType and (purauditstate&384>0 or purexeclass not in(204,412)) and cid in(@ids) group by cid
                        ) T group by cid,tab
                        ) b on b.id=td.ban and btm_iden=b.cid and td.bantab=b.tab
                        left join (select * from B_gucatedetailtab) ord on ord.btm=b.id and ord.ban=td.ban and ord.id=td.btmid
                        left join (select substring((select ';'+cast(bordernumber as varchar(200)) FROM B_gucatetab where cid=@ids and cvt_sourcetype=@sourceType and purauditstate&384>0 for xml path('')),2,200000)  bordernumber)  bgc on 1=1
                        left join (select top 1 yhname departname from P_yonghu where ygid=@loginName) pyh on 1=1
                        where td.ban in (1,3,4,5,6,33,7,10,9,14,16,23,20,11,25,12,13,19,26,17,18,28,29,31,34,183,34701,36701,389) and td.bantab in ('gubuy','gucate') 
                        and purauditstate&384>0 and cid in(@ids) and iden<>0 
                        ) 
                        else begin
                          select declared_num*100 iden,declared_num bigDiscount,wlid productId,declared_num qty,isnull(memo,'') memo,null prId,null price,0 hsprice,null hteId,null produce,jb unit,tj tax,mem remark,null minPurQty,id,sStatus,remark remark2,BillTotalNumber,deposit,factrate,0 returnqty,null rec,null prqty,null execPurNum,null todate,null detexecpurnum,null deliverstock,null statusqty,null purnum,null oldexecpurnum,wlname name,wlcode code,null spare,null cpj,jbprice_min price2,wlcount nbNum,wlxh xs,rtrim(pr_spec) guige,null exchangequantity,null pch from P_wuLiao 
                        left join (select id,BillTotalNumber,deposit,factrate,factmoney,remark,(select sstatus from b_grbaltab y where y.id=c.id) sStatus from b_grbaltab c) b on b.id=@jid left
                        join b_grbaldetailtab td on td.id=b.id and fid=wlid where wlid is not null 
                        end";
            string id = (ids ?? "").Split(',')[0];
            int? ii = string.IsNullOrWhiteSpace(id) ? 0 : id.ToInt32();
            int? sTab = string.IsNullOrWhiteSpace(sourceType) ? 0 : sourceType.ToInt32();
            if (ii > 0 || sTab > 0)
            {
                ids = "0,0";
            }
            string[] ps = sql.GetSQLParams(dbOperator.dbType);
            SqlCommand cmd = new SqlCommand(sql);
            BuildParams(ps, dbOperator.GetParameter("@tab", moduleCode, DbType.String, 50), cmd);
            BuildParams(ps, dbOperator.GetParameter("@ids", ids, DbType.String, 4000), cmd);
            BuildParams(ps, dbOperator.GetParameter("@sourceType", sourceType, DbType.String, 50), cmd);
            BuildParams(ps, dbOperator.GetParameter("@bid", ids.Split(',')[1].ToInt32(), DbType.Int32), cmd);
            BuildParams(ps, dbOperator.GetParameter("@jid", id, DbType.Int32), cmd);
            BuildParams(ps, dbOperator.GetParameter("@loginName", loginName, DbType.String, 50), cmd);
            SqlParameter sqlPm = cmd.Parameters.Add("@typeid", SqlDbType.Int);
            sqlPm.Direction = ParameterDirection.Output;
            //数据集
            DataSet ds = dbOperator.ExecuteDataSet(cmd, "table", true);
            Talsanix.Web.Core.Log.Logger.WriteLog(cmd.CommandText);
            cmd.Connection = null;
            DataTable dt = ds.Tables[0];
            var typeid = sqlPm.Value?.ToString();
            if (ii > 0 || sTab > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    if (dr["errnum"].ToString() == "bOrderId") { continue; }
                    if (dr["errnum"].ToString() == "cjperson") { continue; }
                    if (dr["errnum"].ToString() == "createTime") { continue; }
                    if (dr["errnum"].ToString() == "sStatus") { continue; }
                    if (dr["errnum"].ToString() == "usableExecNum") { continue; }
                    if (dr["errnum"].ToString() == "pch") { continue; }
                    if (dr["errnum"].ToString() == "execPurNum") { continue; }
                    if (dr["errnum"].ToString() == "span") { continue; }
                    if (dr["errnum"].ToString() == "hsPrice") { continue; }
                    if (dr["errnum"].ToString() == "day") { continue; }
                    if (dr["errnum"].ToString() == "iden") { continue; }
                    if (dr["errnum"].ToString() == "nbnum") { continue; }
                    if (dr["errnum"].ToString() == "guige") { continue; }
                    if (dr["errnum"].ToString() == "pch") { continue; }
                    if (dr["errnum"].ToString() == "xs") { continue; }
                    if (dr["errnum"].ToString() == "jOrderId") { continue; }
                    if (dr["errnum"].ToString().IndexOf("##") < 0) { continue; }
                    var ss = dr["errnum"].ToString().Split(new string[] { "##" }, StringSplitOptions.RemoveEmptyEntries);
                    var ss2 = ss[0].Split('#');
                    if (Convert.ToBoolean(ss2[2]))
                    {
                        var tId = ss2[0].ToInt32();
                        var calId = ss2[1].ToInt32();
                        foreach (DataRow c in dt.Rows)
                        {
                            if (c["iden"].ToInt32() != tId) { continue; }

                            var pm2 = dbOperator.GetParameter("@pm", sTab ?? 0, DbType.Int32);

                            c["tbspan"] += "\t<input type='hidden' id='" + calId + "_" + tId + moduleCode + "_" + (sourceType == "" ? "" : sourceType + "_") + id + "_y_' name='" + calId + "_" + tId + "_y' value='" + (c[calId]?.ToString() ?? "0")
                                + "'/>\r\n" +
                               "\t<input type='hidden' id='" + calId + "_" + tId + moduleCode + "_" + id + "_n_' name='" + calId + "_" + tId + "_n' value='" + dbOperator.ExecuteScalar("P_GETVISTABLELIST:" + calId + "," + pm2.ParameterName + "," + tId + "," + moduleCode + "," + sourceType + "," + id, pm2) + "'/>";
                            c["errnum"] = ss[0] + "'  id='" + calId + "_" + tId + moduleCode + "_" + id + "#";
                        }
                    }
                    else
                    {
                        ArrayList arr = new ArrayList();
                        arr.Add(ss2[0]);
                        dr["errnum"] = string.Join(",", arr.ToArray()) + (sourceType == "0" ? "" : "#" + sourceType) + "'  id='" + (dr["cp_id"] != DBNull.Value && dr["cp_id"].ToString().Length > 0 ? ss2[1] : ss2[0]) + "#";
                    }
                }
                dt.Columns.Add("s");
                foreach (DataRow dr in dt.Rows)
                {
                    dr["s"] = "0";

                    if (dr["errnum"].ToString() == "bOrderId") { dr["errnum"] += "'  id='"; continue; }
                    if (dr["errnum"].ToString() == "cjperson") { continue; }
                    if (dr["errnum"].ToString() == "createTime") { continue; }
                    if (dr["errnum"].ToString() == "sStatus") { continue; }
                    if (dr["errnum"].ToString() == "usableExecNum") { continue; }
                    if (dr["errnum"].ToString() == "pch") { continue; }
                    if (dr["errnum"].ToString() == "execPurNum") { continue; }
                    if (dr["errnum"].ToString() == "span") { continue; }
                    if (dr["errnum"].ToString() == "hsPrice") { continue; }
                    if (dr["errnum"].ToString() == "day") { continue; }
                    if (dr["errnum"].ToString() == "iden") { continue; }
                    if (dr["errnum"].ToString() == "nbnum") { continue; }
                    if (dr["errnum"].ToString() == "guige") { continue; }
                    if (dr["errnum"].ToString() == "pch") { continue; }
                    if (dr["errnum"].ToString() == "xs") { continue; }
                    if (dr["errnum"].ToString() == "jOrderId") { continue; }
                    dr["errnum"] += "#" + typeid + "'  id='#";
                }
            }
            else //限制订单数量与申请单数量一致
            {
                dt.Columns.Add("s");
                foreach (DataRow dr in dt.Rows)   //返回请购单ID
                {
                    dr["s"] = "1";
                    dr["errnum"] = dr["iden"];
                }
            }
            return dt;

        }
#endif

        /// <summary>
        /// 获取单据对应的弹出框字段
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public DataTable GetBillPopUpFields(string moduleId)
        {
            string sql = "select tm_tagid,fieldname from p_systemwordbooktab where tab=@moduleId and tm_tagid in (1,2,3,4)";
            DataTable dt = DataTableUtil.ToLowerColumnName(dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@moduleId", moduleId, DbType.String)));
            return dt;
        }

        /// <summary>
        /// 获取单据新增模板
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="isBase"></param>
        /// <returns></returns>
        public string GetModuleAddTpl(string moduleId, bool isBase)
        {
            string sql = @"select top 1 moduleContent cusaddtpl from P_pubrpsettab  where tab=@menuCode and ban=1 order by orderid";
            string r = dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@menuCode", moduleId, DbType.String)) + "";
            return r;
        }

        /// <summary>
        /// 获取模板Id
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public int GetModuleAddTplId(string moduleId)
        {
            string sql = @"select top 1 id from P_pubrpsettab  where tab=@menuCode and ban=1 order by orderid";
            object o = dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@menuCode", moduleId, DbType.String));
            return o == null || o == DBNull.Value ? 0 : o.ToInt32();
        }

        /// <summary>
        /// 获取岗位审批节点
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public int GetAuditStepCount(string moduleId, bool isBase = true)
        {
            var sql = "select convert(int,[selectStepCount]) from P_TableName where tab= @tab";
            return StructUtil.ToInt32(dbOperator.ExecuteScalar(sql, dbOperator.GetParameter("@tab", moduleId, DbType.String)));
        }

        // 以下为采购(gubuy)产品的取数 (P_TableName、P_Step5deptab、viewebillcolumninfo 等表), ERP 调用 DataImpl.BillSource.cs 里的同职方法; 不参与编译, 见 README
#if GUBUY
        /// <summary>
        /// 获取岗位审批节点相关信息
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="id"></param>
        /// <param name="isBase"></param>
        /// <param name="stepCode"></param>
        /// <returns></returns>
        public DataTable GetAuditStepInfos(string moduleId, int id = 0, bool isBase = true, string stepCode = "")
        {
            var sql = @"select pd.*,po.posiname postname,dp.departname from P_Step5deptab pd inner join P_Position po on pd.smallpositionid=po.positionid inner join P_Department dp on pd.smalldepartid=dp.departid where Step5DeptId=@Id and tab=@tab";
            if (stepCode != "")
            {
                sql = @"select pd.*,po.posiname postname,dp.departname from P_Step5deptab pd inner join P_Position po on pd.smallpositionid=po.positionid inner join P_Department dp on pd.smalldepartid=dp.departid where Step5DeptId=@Id and tab=@tab and Step5Code=@stepCode";
            }
            int r_id = id > 0 ? id : _Cache.GetCachedShort("billAuditSelectStepStateId_" + moduleId).ToInt32(0);

            DataTable dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@id", r_id, DbType.Int32), dbOperator.GetParameter("@tab", moduleId, DbType.String), dbOperator.GetParameter("@stepCode", stepCode, DbType.String));

            return dt;
        }

        /// <summary>
        /// 获取单据岗位审批历史步骤
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="atStep"></param>
        /// <param name="isBase"></param>
        /// <returns></returns>
        public DataTable GetHisAuditStepInfos(string moduleId, int atStep, int? billType, bool isBase = true)
        {
            var sql = @"select orderId,posiname postname,departname,pd.atpostion,auditstepmoeny minmoney, auditstepmoeny2 maxmoney,
                (case when pd.atpostion=0 then '下一个审批岗位' else budget end) budget,postModule,btm.selectstepcount atstep from P_Step5deptab pd 
                inner join P_Position po on pd.smallpositionid=po.positionid 
                inner join P_Department dp on pd.smalldepartid=dp.departid 
                inner join P_TableName btm on btm.selectStep5Id=pd.Step5DeptId and tab=@tab
                where Step5DeptId=@id and (orderId<=@atStep) and isBase=@isBase  order by orderId desc";
            int r_id = _Cache.GetCachedShort("billAuditSelectStepStateId_" + moduleId).ToInt32(0);
            int r_atStep = atStep > 0 ? atStep : _Cache.GetCachedShort("billCommittedAuditSelectStepStateId_" + moduleId).ToInt32(0);
            var dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@id", r_id, DbType.Int32), dbOperator.GetParameter("@tab", moduleId, DbType.String), dbOperator.GetParameter("@atStep", r_atStep, DbType.Int32), dbOperator.GetParameter("@isBase", isBase, DbType.Boolean));
            //根据实体类型获取
            if (WebConfigUtil.Get("productType", "com") == "com" && billType != null)
            {
                sql = new ChangeAuditStepModuleBLL(this.Bi).GetAuditStepSql();
                DataTable dt2 = dbOperator.ExecuteDataTable(sql,
                    dbOperator.GetParameter("@sjorderId", r_atStep, DbType.Int32),
                    dbOperator.GetParameter("@sstep5ID", r_id, DbType.Int32),
                    dbOperator.GetParameter("@ban", moduleId, DbType.String),
                    dbOperator.GetParameter("@buTmClassNO", billType, DbType.Int32));
                if (dt2.Rows.Count > 0)
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        r["departname"] = dt2.Rows[0]["departname"];
                        r["postname"] = dt2.Rows[0]["posiname"];
                        int orderId = Convert.ToInt32(r["orderId"]);
                        foreach (DataRow rr in dt2.Rows)
                        {
                            int orderId2 = Convert.ToInt32(rr["orderId"]);
                            if (orderId % 10 == orderId2)
                            {
                                r["departname"] = rr["departname2"] ?? r["departname"];
                                r["postname"] = rr["posiname2"] ?? r["postname"];
                            }
                        }
                    }
                }
            }
            return dt;
        }
#endif

        /// <summary>
        /// 获取个人图片路径
        /// </summary>
        /// <param name="names"></param>
        /// <returns></returns>
        public string getUserBmps(string names)
        {
            if (names.Trim().Length > 0)
            {
                string[] nameArr = names.Split(',');
                List<DbParameter> pms = new List<DbParameter>();
                List<string> inNames = new List<string>();
                for (int i = 0; i < nameArr.Length; i++)
                {
                    inNames.Add("@name" + i);
                    pms.Add(dbOperator.GetParameter("@name" + i, nameArr[i], DbType.String));
                }
                pms.Add(dbOperator.GetParameter("@ygid", names, DbType.String));
                string path = WebConfigUtil.Get("opspath", "");
                String sql = @"select case when isnull(u.pfilename,'')='' then 'sgylife'+u.ygid else u.pfilename1 end file1,
                  u.pfilename1,u.yhname,yggh,ygid from P_yonghu u left join P_erp2acc eac on eac.yhname=u.ygid 
                  where u.yggh in ({0}) or u.ygid=@ygid order by u.ygid";
                string[] froms = new string[] { "jpg", "bmp", "png" };
                DataTable dt = dbOperator.ExecuteDataTable(string.Format(sql, string.Join(",", inNames)), pms.ToArray());
                if (!dt.Columns.Contains("src"))
                {
                    dt.Columns.Add("src");
                }
                foreach (DataRow r in dt.Rows)
                {
                    string fileName1 = r["file1"].ToString();
                    r["src"] = path + "bmp/" + r["file1"];
                    if (fileName1.Trim() == "" || !File.Exists(HttpContext.Current.Request.MapPath(path + "bmp/" + r["file1"])))
                    {
                        r["src"] = "/bmp/sgylife" + r["ygid"];
                        foreach (string f in froms)
                        {
                            if (File.Exists(HttpContext.Current.Request.MapPath(r["src"] + "." + f)))
                            {
                                r["src"] += "." + f;
                            }
                        }
                        if (r["src"].ToString().IndexOf(".") < 0)
                        {
                            r["src"] = "/bmp/common-user.png";
                        }
                        if (!File.Exists(HttpContext.Current.Request.MapPath(r["src"].ToString())))
                        {
                            r["src"] = "/bmp/common-user.png";
                        }
                    }
                }
                return JSON.Encode(dt);
            }

            return "[]";
        }

        /// <summary>
        /// 获取单据审批后的审批历史
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <returns></returns>
        public DataTable GetAuditBackSteps(string moduleId, string idValue, string stepCode, string billType, bool isBase)
        {
            var sql = GetBackAuditStepsSql(moduleId, idValue, isBase);

            DataTable dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@tTab", moduleId + "_auditstep_log", DbType.String), dbOperator.GetParameter("@id", idValue, DbType.String), dbOperator.GetParameter("@tab", moduleId, DbType.String), dbOperator.GetParameter("@pTab", moduleId + "_auditstep_log", DbType.String));
            return dt;
        }

        /// <summary>
        /// 获取单据审批后的审批历史步骤
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="isBase"></param>
        /// <returns></returns>
        public DataTable GetAuditBackStepList(string moduleId, string idValue, string stepCode, bool isBase)
        {
            var sql = GetBackAuditStepsSql(moduleId, idValue, isBase);
            DataTable dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@tTab", moduleId + "_auditstep_log", DbType.String), dbOperator.GetParameter("@id", idValue, DbType.String), dbOperator.GetParameter("@tab", moduleId, DbType.String), dbOperator.GetParameter("@pTab", moduleId + "_auditstep_log", DbType.String));
            string[] codes = (stepCode + ",").Split(',');
            if (!dt.Columns.Contains("isLastRow"))
            {
                dt.Columns.Add("isLastRow", typeof(bool));
            }
            foreach (string col in new string[] { "curr", "currDept", "currUserPic", "next", "nextDept", "nextUserPic" })
            {
                if (!dt.Columns.Contains(col))
                {
                    dt.Columns.Add(col);
                }
            }
            //存储下标
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dt.Rows[i]["isLastRow"] = i + 1 == dt.Rows.Count;
                for (int j = 0; j < codes.Length; j++)
                {
                    if (string.Equals(dt.Rows[i]["code"], codes[j]) && j > -1)
                    {
                        dt.Rows[i]["curr"] = dt.Rows[i]["name"];
                        dt.Rows[i]["currDept"] = dt.Rows[i]["departname"];
                        dt.Rows[i]["currUserPic"] = dt.Rows[i]["userPic"];
                        if ((i - 1) >= 0)
                        {
                            dt.Rows[i - 1]["next"] = dt.Rows[i]["name"];
                            dt.Rows[i - 1]["nextDept"] = dt.Rows[i]["departname"];
                            dt.Rows[i - 1]["nextUserPic"] = dt.Rows[i]["userPic"];
                        }
                    }
                }
            }


            return dt;
        }

        /// <summary>
        /// 获取单据审批历史sql
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="idValue"></param>
        /// <param name="isBase"></param>
        /// <returns></returns>
        private string GetBackAuditStepsSql(string moduleId, string idValue, bool isBase)
        {
            var sql = @"select orderid orderId,btm.[@tTab] tabname,atposition,b.posiname,c1.departname,c.name,id1,id4,id5,remark,boxremark,flag,AuditStepBak,op,
                case when atposition<>99 then '' else '未开始审批' end posiname,(case status when 99 then '' else convert(varchar(50),dateTime,120) end) dateTime,end1 as [status],b.furl/(b.minmoney+0.1) auditstepmoeny,c.id1 yhid,pf.pfilename1 userPic,c.yhname name2,c.ygid yggh,
                case when atposition=0 then reviewstepcode else nextreviewstepcode end code,yh.pfilename1 hUserPic,yh.yggh hYggh,yh.ygid hYgid,yh.yhname hUserName from(
                select *,status end1 from $pTab where id=@id and isbase=$isBase
                 union select *,status end1 from $mTab islast where id=@id and flag=0 and account=0  and isbase=$isBase
                  union select *,case when status&32832=0 then 99 else status end end1 from $tTab haven where id=@id and flag=1 and status&475=0  and isbase=$isBase 
                  union select *,case when status&31=0 and status&34557440=0 then 99 else 22 end end1 from $tTab haven2 where id=@id and flag=3  and isbase=$isBase
                   union select *,status&31 end1 from $tTab haven3 where id=@id  and id2<>'退回 ' and status&((status&415)*65536)<>0 and isbase=$isBase
                    union select *,status&31 end1 from $tTab haven4 where id=@id and status=258  and isbase=$isBase
                     union select *,status&31 end1 from $tTab haven5 where id=@id and id2='驳回' and isbase=$isBase
                     ) T left join P_Yonghu yh on T.id4=yh.yhname
                      left join $tab tab1 on tab1.id=@id
                      left join $mTab btm on btm.id=@id 
                      left join P_Position b on b.positionid= (case atposition when 0 then atpostion else oper end)    
                      left join P_yonghu yh2 on yh2.ygid=id4
                      left join P_department c on c.departid=isnull(id5,c1.departid)
                      left join p_erp2acc eac on eac.yhname=yh2.ygid
                      left join sjdata..P_mainUserInfo me on me.userid=eac.userid
                      left join P_Department c1 on c1.departid=yh2.departid
                     left join (select pft.fileid URL,pft.pfilename1,pft.PfileName,yg.tm_id,yg.ygid, yg.yhname 'name',yg.tm_statecode,yg.tm_posicode stationcode from P_yonghu yg 
                      left join P_pubfiletab pft on pft.btm=yg.tm_id and pft.tab='userpic' and pft.pfilename1<>'' ) pf on pf.ygid=id4
                      order by dateTime";
            sql = sql.Replace("$pTab", moduleId + "_auditstep_log")
                .Replace("$tTab", moduleId + "_" + (isBase ? 4 : 5) + "_auditstep_log")
                .Replace("$mTab", moduleId + '_' + (isBase ? 4 : 5) + "_auditstep")
                .Replace("$isBase", isBase ? "1" : "0")
                .Replace("$tab", moduleId);
            return sql;
        }
    }
}
