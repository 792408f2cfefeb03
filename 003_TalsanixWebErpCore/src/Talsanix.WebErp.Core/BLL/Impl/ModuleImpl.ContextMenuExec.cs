/*
 * Carries out a module's context-menu button. It either runs the button's SQL, calls a stored
 * procedure, or builds the description of a window for the client to open. GoContextMenuClick
 * dispatches on the button's actiontype. For procedures, ExcuteStore binds values to the
 * procedure's parameters, runs it, and maps its return code onto a BaseResponse. Deal99Response
 * then turns a return code of 99 into a second, synthetic button and feeds it back into
 * GoContextMenuClick, so one click can chain into opening a window. GetBillModule separately loads
 * a bill module's first row and checks the user's permission on its menu.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Util;
using Talsanix.Data.ADO.Util;

using ICSharpCode.SharpZipLib.Zip;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {

        /// <summary>
        /// 右键处理程序
        /// </summary>
        /// <param name="btn">右键按钮配置</param>
        /// <param name="record">选中的记录对象</param>
        /// <param name="leftRecord">左边树上选中的记录对象</param>
        /// <param name="moduleId">模块编码</param>
        /// <param name="menuid">菜单编码</param>
        /// <returns></returns>
        private BaseResponse GoContextMenuClick(SysPoPupMenuBtn btn, Hashtable record, Hashtable leftRecord, string moduleId, int menuid)
        {
            BaseResponse response = new BaseResponse();
            if (btn != null)
            {
                // Record and module id are attached to the button before dispatch, so ExcuteSql,
                // ExcuteStore and the event handlers all read them from btn. When btn is null, the
                // freshly constructed response is returned untouched. An actiontype outside 0–4
                // also leaves the response unchanged.
                btn.Record = record;
                btn.ModuleId = moduleId;
                switch (btn.actiontype)
                {
                    case 0://执行Sql
                        eventHandler.CallBeforeModuleContextMenu(btn,null);
                        response = ExcuteSql(btn);
                        eventHandler.CallAfterModuleContextMenu(btn,response);
                        break;
                    case 1://执行存储过程
                        eventHandler.CallBeforeModuleContextMenu(btn,null);
                        // Deal99Response runs before the printfile check, so for return code 99
                        // the message tested here is only the text before the first semicolon.
                        response = Deal99Response(ExcuteStore(btn), record, moduleId);
                        if (response.success && !string.IsNullOrEmpty(response.msg) && response.msg.StartsWith("printfile=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Every occurrence of the prefix is removed, case-insensitively. The
                            // remainder is the print rule, and the user then sees the generic
                            // success text instead of the raw message.
                            string rule = new Regex("printfile=", RegexOptions.IgnoreCase).Replace(response.msg, "");
                            response.PrintInfo = GetPrintInfo(moduleId, rule,record);
                            response.msg = LanguageUtil.Success;
                        }
                        eventHandler.CallAfterModuleContextMenu(btn,response);
                        break;
                    case 2:
                    case 3:
                    case 4:
                        response.success = true;
                        // Width and height are read from dllpar9 and dllpar10 before any branch
                        // below can override them or clear the parameters.
                        object width = btn.dllpar9;
                        object height = btn.dllpar10;
                        bool isUrl;
                        // isUrl comes back through the out parameter. It later decides whether
                        // href carries xtype or an empty string.
                        string xtype = SystemMenu.ConvertToModuleName(btn.dllname, 1,out isUrl) ;
                        string dbServer = null;
                        string database = null;
                        //是否显示提示再次打印按钮

                        object printFlag = ToPrintCommand(btn);
                        // The print path runs only when the module name contains pubprint and
                        // WindowsDirver is true. Otherwise the name is tested against the other
                        // window kinds below.
                        if (xtype.IndexOf("pubprint") > -1 && WindowsDirver)
                        {//如果是打印
                            dbServer =  WebConfigUtil.Get("dbServer", "");
                            // The database name is taken from the "database" key of the current
                            // user's connection string.
                            database = ConfigUtil.ToConDict(user.ConnectionString)["database"];
                            // Below version 1035 nothing is stored. Control falls through to the
                            // generic window description, which still carries dbServer and
                            // database.
                            if (ADO.UpdateImpl.Version >= 1035)//1.0.3.5
                            {
                                Hashtable table = new Hashtable();
                                table.Add("dllcoid", moduleId);
                                table.Add("printname", btn.dllpar2);
                                table.Add("operatorname", user.UserName);
                                table.Add("operatorid", user.UserId);
                                table.Add("contextmenuid", menuid);
                                // The SQL slots are filled in the order dllpar3, dllpar4, dllpar6,
                                // dllpar5. The stored row's key comes back in response.other and
                                // is passed to the client as webrpt.
                                table.Add("sql1", btn.dllpar3);
                                table.Add("sql2", btn.dllpar4);
                                table.Add("sql3", btn.dllpar6);
                                table.Add("sql4", btn.dllpar5);
                                response = AddOrUpdTable(new ArrayList() { table }, "p_systemWebPrintTab");
                                // On failure the method returns at once with a fixed message, so
                                // neither the window data nor the log entry is produced.
                                if (!response.success)
                                {
                                    response.msg = "操作失败，请重试！";
                                    return response;
                                }
                                response.data = new Hashtable() { { "xtype", xtype }, 
                                   { "title", btn.text }, 
                                   { "DllParms", new { webrpt=response.other, moduleId = btn.ModuleId,idValue= btn.IdValue,isPubPrint = btn.dllname.IndexOf("webpubprint") > -1, queryParms = btn.Pms, dbServer = dbServer, translateFile = btn.dllpar2, database = database } } };
                                // Leaves the switch without building the generic resultObj, so
                                // data holds only the print payload.
                                break;
                            }
                        }
                        else if (xtype.IndexOf("accraditation") > -1)
                        {//如果是认证
                            xtype = xtype.Replace(".index", ".windowcard");
                        }
                        else if (xtype.IndexOf("pubbill.index") > -1)
                        {//如果是打开采购单录入
                            // Clearing dllpar8 and dllpar9 and setting percentage sizes means the
                            // size lookup below is skipped. The emptied parameters still reach the
                            // client in DllParms.
                            xtype = xtype.Replace(".index", ".billAdd");

                            btn.dllpar8 = "";
                            btn.dllpar9 = "";
                            width = "90%";
                            height = "80%";
                        }
                        else if (xtype.IndexOf("pubbill.sindex") > -1)
                        {//如果简版采购单
                            xtype = xtype.Replace(".sindex", ".index");
                        }
                        // The size table is read only when both width and height are empty. Each
                        // read is then scaled, for example a stored 600×300 becomes width 900 and
                        // height 600.
                        if (!string.IsNullOrEmpty(btn.ModuleId)&&
                            string.IsNullOrEmpty(width+"")&&
                            string.IsNullOrEmpty(height+""))
                        {//配置了界面宽度、高度
                            DataTable windowSizeTable = dataImpl.GetAuditWindowSize(btn.ModuleId);
                            if (windowSizeTable.Rows.Count > 0)
                            {
                                width = StructUtil.ToInt32(windowSizeTable.Rows[0]["width"]) * 1.5;
                                height = StructUtil.ToInt32(windowSizeTable.Rows[0]["height"]) * 2;
                            }
                        }
                        //动态菜单
                        string itemname = null;
                        Hashtable pubBrowerQueryPms = null;
                        if (btn.dllname.ToLower().IndexOf("pubbrower", StringComparison.Ordinal) > -1)
                        {
                            // The default module id written into dllpar2 also flows into DllParms
                            // and into webrpt, which is derived from dllpar2.
                            btn.dllpar2 = string.IsNullOrEmpty(btn.dllpar2) ? moduleId : btn.dllpar2;
                            string url = btn.dllpar3 + btn.dllpar2;
                            // Line breaks are dropped, and the query string is taken after the
                            // last '?'. With no '?' at all, the whole URL is treated as the
                            // parameter string.
                            string param = url.Replace("\r\n", "").Split('?').Last();
                            // The match starts right after the first slash and runs greedily up to
                            // a character followed by "html". For example, "/pages/item.html?x=1"
                            // gives the item name "pages/item".
                            Regex regex = new Regex(@"(?is)(?<=\/[^\/]*?).*(?=.html)");
                            Match match = regex.Match(url);
                            if(match.Success)
                            {
                                itemname = (match.Value);
                            }
                            //获取请求参数
                            pubBrowerQueryPms = new Hashtable();
                            if (!string.IsNullOrEmpty(param))
                            {
                                foreach (string p in param.Split('&'))
                                {
                                    // Pieces without '=' are skipped. For "a=b=c" the name is "a"
                                    // and the value "c", because only the first and last split
                                    // parts are used.
                                    if (string.IsNullOrEmpty(p) || p.IndexOf('=') < 0) continue;
                                    string[] ps = p.Split('=');
                                    string pName = ps.First();
                                    string pInfo = ps.Last();
                                    // username and password are never copied into the query
                                    // parameters. Surrounding single quotes are trimmed from each
                                    // value.
                                    if(!new[]{"username","password"}.Contains(pName))
                                        pubBrowerQueryPms[pName] = pInfo.Trim('\'');
                                }
                            }
                        }
                        Hashtable resultObj = new Hashtable() { { "xtype", xtype }, { "href",isUrl ? xtype:""}, { "isUrl",isUrl },
                                                    { "title", btn.text }, 
                                                    { "itemName", itemname },
                                                    { "QueryPms", pubBrowerQueryPms },
                                                    { "DllParms", new { 
                                                        dllpar1 = btn.dllpar1, dllpar2 = btn.dllpar2, dllpar3 = btn.dllpar3, dllpar4 = btn.dllpar4, dllpar5 = btn.dllpar5, dllpar6 = btn.dllpar6, dllpar7 = btn.dllpar7, dllpar8 = btn.dllpar8, dllpar9 = btn.dllpar9, dllpar10 = btn.dllpar10, 
                                                        moduleId = btn.ModuleId, 
                                                        idValue = btn.IdValue, 
                                                        serverId = btn.ServerId, 
                                                        queryParms = btn.Pms, 
                                                        width = width, 
                                                        height = height, 
                                                        dbServer = dbServer, 
                                                        database = database, 
                                                        maxWindow=btn.maxWindow,
                                                        showMode=btn.showMode,
                                                        pmOffset=btn.PmOffset,
                                                        printFlag=printFlag,
                                                        webrpt = StructUtil.ToInt32(btn.dllpar2)
                                                        } } };
                        response.data = resultObj;
                        break;
                }
                // Only action types 0, 1 and 2 are logged. The synthetic type-3 button built by
                // Deal99Response is therefore not logged on its own.
                if (response.success && (btn.actiontype == 0 || btn.actiontype == 1||btn.actiontype==2))
                {
                    SysLog("【" + user.UserName + "】" + "执行模块【" + moduleId + "】的右键【" + btn.text + "】参数："+btn.action+"_"+btn.Pm1+"_"+btn.Pm2+"_"+btn.Pm3+"_"+btn.Pm4+"_"+btn.Pm5+"_"+btn.Pm6
                        +"_"+btn.Pm7+"_"+btn.Pm8+"_"+btn.Pm9+"_"+btn.Pm10, "执行右键");
                }
            }
            return response;
        }

        /// <summary>
        /// 执行Sql语句
        /// </summary>
        /// <param name="btn"></param>
        /// <returns></returns>
        private BaseResponse ExcuteSql(SysPoPupMenuBtn btn)
        {
            BaseResponse response = new BaseResponse();
            int result = 0;
            string sql = btn.action.Trim();
            // The prefix test is case-sensitive and needs "select" or "exec" at the very start of
            // the trimmed text. Only those statements return rows, which are placed in data.
            if (sql.IndexOf("select") == 0 || sql.IndexOf("exec") == 0)
            {
                DataTable dataTable = dbOperator.ExecuteDataTable(btn.action, true);
                result = dataTable.Rows.Count;
                response.data = dataTable;
            }
            else
            {
                result = dbOperator.ExecuteNonQuery(btn.action, true);
            }
            // Success is set once the call returns without throwing, so the message is always the
            // localized Success text.
            response.success = true;
            response.msg = response.success ? LanguageUtil.GetString("Success") : LanguageUtil.GetString("Fail");
            return response;
        }

        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="btn"></param>
        /// <returns></returns>
        private BaseResponse ExcuteStore(SysPoPupMenuBtn btn)
        {
            BaseResponse response = new BaseResponse();
            // The first item returned for the action names the parameters to fill in configured
            // order. Braces are stripped and commas split it, so "{@B,@A}" yields ["@b","@a"].
            // Whatever text remains after removing that item is the procedure name.
            List<string> isCorr = PublicUtil.GetParamValue(btn.action);
            string[] corr = isCorr[0].ToLower().Replace("{", "").Replace("}", "").Split(',');
            string storeName = btn.action.Replace(isCorr[0], "").Trim();
            bool splitStore = false;
            // When the action holds no procedure name, dllpar1 supplies it. The parameter values
            // then start at dllpar2, giving nine instead of ten.
            if (string.IsNullOrEmpty(storeName))
            {
                storeName = btn.dllpar1;
                splitStore = true;
            }
            DbParameter[] parameters = dbOperator.GetStoreParams(storeName);
            string[] pms = new[] { btn.dllpar1, btn.dllpar2, btn.dllpar3, btn.dllpar4, btn.dllpar5, btn.dllpar6, btn.dllpar7, btn.dllpar8, btn.dllpar9, btn.dllpar10 };
            if (splitStore)
            {
                pms = new[] { btn.dllpar2, btn.dllpar3, btn.dllpar4, btn.dllpar5, btn.dllpar6, btn.dllpar7, btn.dllpar8, btn.dllpar9, btn.dllpar10 };
            }
            // The buffer holds at least ten slots and grows to the procedure's parameter count.
            // Slots beyond the supplied dllpar values stay null.
            string[] splitPms = new string[Math.Max(parameters.Length, 10)];
            pms.CopyTo(splitPms, 0);
            //把第一个作为回存参数列表
            DbParameter msgParam = dbOperator.GetParameter("@msg", "", DbType.String, 5000, ParameterDirection.Output);
            DbParameter returnParam = dbOperator.GetParameter("@return", -1, DbType.Int32, 4, ParameterDirection.ReturnValue);
            //记录下一步流程步的参数对
            DbParameter selectpsc = null;
            DbParameter selectpo = null;
            DbParameter confirm_opers = null;
            DbParameter direction = null;
            DbParameter auditadvice = null;
            //是否选择流程步模式
            bool isSelect_psc = false;
            // Select-step mode is on when any parameter is named @selectconfirmflag, compared
            // case-insensitively.
            foreach (DbParameter p in parameters.Where(p => p.ParameterName.ToLower() == "@selectconfirmflag"))
            {
                isSelect_psc = true;
            }
            int paramIndex = 0;

            for (int i = 0; i < parameters.Length; i++)
            {
                DbParameter param = parameters[i];
                // The procedure's own return-value slot is swapped for returnParam. The @msg match
                // here is case-sensitive, unlike the other name checks.
                if (param.Direction == ParameterDirection.ReturnValue)
                {
                    parameters[i] = returnParam;
                }
                else if (parameters[i].ParameterName == "@msg")
                {
                    parameters[i] = msgParam;
                }
                else
                {
                    // A parameter listed in the configured names moves the cursor to its position
                    // in that list. For example, with ["@b","@a"] and parameters @a then @b, @a
                    // takes splitPms[1] and @b takes splitPms[0].
                    int isIndex = ListUtil.IndexOf(corr, param.ParameterName.ToLower());
                    if (isIndex > -1)
                    {
                        paramIndex = isIndex;//按corr[xxx1,xxx2]配置参数
                    }
                    if (param.ParameterName.ToLower() == "@selectconfirmflag")
                    {
                        // The flag parameters and next-step parameters take their values from
                        // button properties. They do not advance paramIndex, so they consume no
                        // dllpar slot.
                        param.Value = string.IsNullOrEmpty(btn.selectConfirmFlag) ? "0" : btn.selectConfirmFlag;
                    }
                    else if (param.ParameterName.ToLower() == "@confirmflag")
                    {
                        param.Value = string.IsNullOrEmpty(btn.comfirm) ? "0" : btn.comfirm;
                    }
                    else if (param.ParameterName.ToLower() == "@nextselectstepcode")
                    {//记录步骤编码
                        param.Value = btn.nextSelectStepCode;
                        selectpsc = param;
                    }
                    else if (param.ParameterName.ToLower() == "@nextselectstepoper")
                    {//记录需要操作员
                        param.Value = btn.nextSelectStepOper;
                        selectpo = param;
                    }
                    else if (param.ParameterName.ToLower() == "@comfirm_opers")
                    {//记录需要操作员
                        param.Value = btn.comfirmOpers;
                        confirm_opers = param;
                    }
                    else
                    {
                        if (param.ParameterName.ToLower() == "@auditadvice")
                        {//记录审核意见
                            // A non-empty remark overrides the positional value for the audit
                            // advice. Either way, the audit parameter still consumes a slot.
                            if (!string.IsNullOrEmpty(btn.remark)) param.Value = btn.remark;
                            else
                            {
                                param.Value = splitPms[paramIndex];
                            }
                            auditadvice = param;
                        }
                        else if (param.DbType == DbType.Int32)
                        {
                            // The value is converted to the parameter's declared type. Int32,
                            // Int16, Decimal and Boolean go through StructUtil converters, and
                            // anything else is passed as the raw string.
                            param.Value = StructUtil.ToInt32(splitPms[paramIndex]);
                        }
                        else if (param.DbType == DbType.Int16)
                        {
                            param.Value = StructUtil.ToInt16(splitPms[paramIndex]);
                        }
                        else if (param.DbType == DbType.Decimal)
                        {
                            param.Value = StructUtil.ToDecimal(splitPms[paramIndex]);
                        }
                        else if (param.DbType==DbType.Boolean)
                        {
                            param.Value = StructUtil.ToBoolean(splitPms[paramIndex]);
                        }
                        else
                        {
                            param.Value = splitPms[paramIndex];
                        }
                        if (param.ParameterName.ToLower() == "@direction")
                        {
                            direction = param;
                        }
                        paramIndex++;
                    }
                }
            }
            if (direction != null)
            {
                // These checks run before the procedure executes. Direction "z" with no confirm
                // operators returns "-11", and "c" with an empty audit advice returns "-12". Both
                // return success=true and a string code in other.
                if ((direction.Value + "").ToLower() == "z" && confirm_opers!=null && string.IsNullOrEmpty(confirm_opers.Value + ""))
                {
                    response.success = true;
                    response.other = "-11";
                    return response;
                }
                if ((direction.Value + "").ToLower() == "c" && auditadvice!=null && string.IsNullOrEmpty(auditadvice.Value + ""))
                {
                    response.success = true;
                    response.other = "-12";
                    return response;
                }
            }

            DataSet dataSet = dbOperator.ExecuteDataSet(storeName, CommandType.StoredProcedure, parameters, storeName, true);
            int result = StructUtil.ToInt32(returnParam.Value);
            // Return code -10 leads to the next-step selection data only if select mode is on and
            // both next-step parameters were found. Otherwise -10 falls through to the generic non
            // -1 branch.
            if (result == -10 && isSelect_psc && selectpo != null && selectpsc != null)
            {
                response.success = true;
                response.other = result;
                ModuleBase module = GetModule(btn.ModuleId);
                module.IdValue = btn.IdValue;
                String selectPo = "";
                StringBuilder sb = new StringBuilder();
                if ((selectpo.Value + "").IndexOf(";") > -1)
                {
                    // With semicolons present, each group passes through RemoveSameObj and is
                    // rejoined with commas. Every group is followed by a semicolon, so "1,2;3"
                    // becomes "1,2;3;" before that processing takes effect.
                    string[] pos = (selectpo.Value + "").Split(';');
                    foreach (string s in pos)
                    {
                        sb.Append(ListUtil.SJoin(ListUtil.RemoveSameObj(s.Split(',')), ","));
                        sb.Append(";");
                    }
                    selectPo = sb.ToString();
                }
                else
                {
                    selectPo = ListUtil.SJoin(ListUtil.RemoveSameObj((selectpo.Value + "").Split(',')), ",");
                }
                

                response.data = new {
                    moduleId = btn.ModuleId,//模块编号
                    idValue = btn.IdValue,
                    showtype = 1,
                    selectpsc=selectpsc.Value + "",       //选择步骤,
                    selectpo = selectPo,       //选择操作员,
                    selectflag= dataImpl.GetNextStepSelectInfo(btn.ModuleId, GetBillState(module)),//选择步骤标识
                    dataSource = dataImpl.GetNextSelectStepList(btn.ModuleId, selectpsc.Value + ""),
                    operSource = dataImpl.GetNextSelectStepOperList(selectPo)
                };
            }
            else if (result == 99)
            {
                // Code 99 keeps the raw @msg text unformatted, because Deal99Response parses it
                // afterwards.
                response.msg = msgParam.Value + "";
                response.success = true;
                response.other = result;
            }else if (result == 9)//打印
            {
                response.success = true;
                response.other = result;
                // Code 9 counts as success, yet its message is wrapped in red HTML, with carriage
                // returns turned into line breaks.
                response.msg = string.Format("<p style='color:red;'>{0}</p>", (msgParam.Value + "").Replace("\r", "<br />"));
            }
            else if (result != -1)
            {
                string msg = (msgParam.Value + "").Replace("\r", "<br />");
                response.success = true;
                // For any other code except -1, an empty message or the literal "1" is replaced by
                // the Success text. The raw @msg value is also returned as data.
                response.msg = (!string.IsNullOrEmpty(msg) && msg!="1" ? msg : LanguageUtil.GetString("Success"));
                response.data = msgParam.Value;
            }
            else
            {
                // Only -1 yields success=false. The code is kept in other and the message is shown
                // as red HTML.
                response.other = result;
                response.msg = string.Format("<p style='color:red;'>{0}</p>", (msgParam.Value + "").Replace("\r", "<br />"));
            }
            return response;
        }

        /// <summary>
        /// 处理储过返回的错误代码
        /// </summary>
        /// <param name="response"></param>
        /// <param name="record"></param>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        private BaseResponse Deal99Response(BaseResponse response, Hashtable record, string moduleId)
        {
            // Comparing as text matches both an int 99 and a "99" string in other.
            if ((response.other + "") == "99")
            {
                string sr = response.msg;
                // A message without a semicolon cannot be split into message and button, so an
                // explanatory prefix is added and nothing else is done.
                if (sr.IndexOf(';') < 0)
                {
                    response.msg = "过程返回参数配置不正确！请检查！\n" + response.msg;
                    return response;
                }
                response.msg = sr.Split(';')[0];
                // Only the segment after the first semicolon is used, and later segments are
                // ignored. It is padded with twelve carets and split on '^'. Element 0 is skipped,
                // and elements 1 to 13 fill name, text, action and the ten parameters.
                string[] ctx = ((sr.Split(';')[1] + "^^^^^^^^^^^^").Split('^'));
                SysPoPupMenuBtn btn = new SysPoPupMenuBtn()
                {
                    MenuBtnId = 0,
                    dllname = ctx[1],
                    text = ctx[2],
                    action = ctx[3],
                    actiontype = 3,
                    dllpar1 = ctx[4],
                    dllpar2 = ctx[5],
                    dllpar3 = ctx[6],
                    dllpar4 = ctx[7],
                    dllpar5 = ctx[8],
                    dllpar6 = ctx[9],
                    dllpar7 = ctx[10],
                    dllpar8 = ctx[11],
                    dllpar9 = ctx[12],
                    dllpar10 = ctx[13]
                };

                // The synthetic button is completed against the current record, then run as
                // actiontype 3 through the window-building branch. Only its data is kept, so the
                // procedure's own message stays in the response.
                DealContextMenuBtn(btn, record, null);
                response.data = GoContextMenuClick(btn, record, null, moduleId, 0).data;
            }
            return response;
        }

        /// <summary>
        /// 读取单据模块
        /// </summary>
        /// <param name="menuId"></param>
        /// <returns></returns>
        public BillModule GetBillModule(string moduleId, string menuId)
        {
            BillModule module = null;
            DataTable table = dataImpl.GetBillModule(moduleId, menuId);
            // Only the first row is used. With no rows, null is returned and no permission check
            // happens.
            if (table != null && table.Rows.Count > 0)
            {
                module = new BillModule(table.Rows[0]);
            }
            // Permission is checked only for a menu id that converts to a positive number.
            // OperAble becomes true only when CheckPurview reports "AllPurview" for the user's
            // permission string.
            if (module != null && !string.IsNullOrEmpty(menuId) && StructUtil.ToInt32(menuId) > 0)
            {
                module.OperAble = util.CheckPurview(user.PurviewStr, menuId) == "AllPurview";
            }
            return module;
        }
    }
}
