using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Talsanix.Web.Core.Util.safety;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>登录后经 Api/ModuleAjaxApi.ashx 调用各组动作, 结果取自替身上的种子数据</summary>
    [Collection("Erp")]
    public class ErpModuleTests
    {
        private readonly ErpSite site;

        public ErpModuleTests(ErpSite site)
        {
            this.site = site;
            site.Send("/Api/ModuleAjaxApi.ashx", "method=nosuch");//第一个请求触发 Application_Start (升级数据库)
        }

        /// <summary>method 加 参数名/值 对 (值按表单编码), 以 user 的令牌调用</summary>
        private Hashtable As(string user, string method, params string[] kv)
        {
            var token = site.SignIn(Uri.EscapeDataString(user), user == "管理员" ? "admin" : "123456");
            // A leading dummy pair lets every later pair start with '&'.
            var form = new StringBuilder("x=1");
            // A trailing key with no value is dropped. Names go in as they are; only values are
            // escaped.
            for (int i = 0; i + 1 < kv.Length; i += 2) form.Append('&').Append(kv[i]).Append('=').Append(Uri.EscapeDataString(kv[i + 1]));
            // The token goes in the query string, so it is escaped there.
            return site.Send("/Api/ModuleAjaxApi.ashx", "method=" + method + "&token=" + Uri.EscapeDataString(token), form.ToString());
        }

        private Hashtable Call(string method, params string[] kv)
        {
            return As("zhangsan", method, kv);
        }

        private static ArrayList Rows(Hashtable r)
        {
            // A failed call shows the server's msg as the assertion message instead of a cast
            // error on data.
            Assert.True((bool)r["success"], r["msg"] as string);
            return (ArrayList)r["data"];
        }

        private static string Col(ArrayList rows, string col)
        {
            // Values are joined in row order; a missing column gives an empty entry.
            return string.Join(",", rows.Cast<Hashtable>().Select(h => h[col]));
        }

        [Fact]
        public void ModuleConfigMenuConditionAndDetails()
        {
            var cfg = (Hashtable)Call("GetModuleCfg", "ModuleId", "BM01")["data"];
            Assert.Equal("客户档案", cfg["Title"]);
            Assert.Equal("id", cfg["IdField"]);
            Assert.Equal("pu_billdocument_id", ((Hashtable)Call("GetModuleCfg", "ModuleId", "PO01")["data"])["IdField"]);
            Assert.Equal("标记重要客户,联系人统计", Col(Rows(Call("GetModuleRightMenu", "ModuleId", "BM01")), "text"));
            Assert.StartsWith("custname,phone", Col(Rows(Call("GetCondition", "ModuleId", "BM01")), "name"));
            Assert.True((bool)Call("GetModuleCardGroup", "ModuleId", "BM01")["success"]);
            Assert.True((bool)Call("GetModuleDetail", "ModuleId", "BM01")["success"]);
            Assert.Equal("客户档案", ((Hashtable)Call("GetModuleIniParams", "ModuleId", "BM01", "MenuId", "1")["data"])["Title"]);
            Assert.Equal("参数无效:ModuleId", Call("GetModuleIniParams", "MenuId", "1")["msg"]);
        }

        [Fact]
        public void GridDataPagingSearchDetailsCounts()
        {
            // limit 1 returns one row, while tot still counts every row that matches the filter.
            var page = Call("GetModuleData", "ModuleId", "BM01", "page", "1", "limit", "1", "w", " and id<=2");
            Assert.Single(Rows(page));
            Assert.Equal(2L, Convert.ToInt64(page["tot"]));
            Assert.Equal("C001", Col(Rows(Call("GetModuleData", "ModuleId", "BM01", "pms", "{\"custname\":\"华\"}", "w", " and id<=2")), "custcode"));
            Assert.Equal("C002", Col(Rows(Call("GetModuleData", "ModuleId", "BM01", "pms", "{\"_colpm\":\"custcode\",\"_colpmoper\":\"=\",\"_colpmval\":\"C002\",\"_fid\":0}")), "custcode"));
            Assert.Equal("C001,C002", Col(Rows(Call("GetModuleData", "ModuleId", "BM01", "pms", "{\"_colpm\":\"custcode\",\"_colpmoper\":\"like\",\"_colpmval\":\"C00%\",\"_fid\":0}")), "custcode"));//自带 % 的值也加引号
            Assert.Equal("王经理,赵会计", Col(Rows(Call("GetModuleDetailData", "ModuleId", "BM01", "detailId", "1", "leftRecord", "{\"id\":1}")), "contactname"));
            Assert.Equal("钱厂长", Col(Rows(Call("GetModuleData", "ModuleId", "BM01", "detailId", "1", "leftRecord", "{\"id\":2}")), "contactname"));
            var details = (Hashtable)Call("GetModuleDetailsData", "ModuleId", "BM01", "ids", "1")["data"];
            Assert.Equal(2, Rows((Hashtable)details["1"]).Count);
            Assert.True((bool)Call("GanttGetModuleData", "ModuleId", "BM01")["success"]);
            Assert.True(((Hashtable)Call("GetModuleCountData", "ModuleIds", "BM01,PO01")["data"]).ContainsKey("PO01"));
            Assert.Equal("获取模块数据时，未找到编号为XX99的模块，请检查配置！", Call("GetModuleData", "ModuleId", "XX99")["msg"]);
        }

        [Fact]
        public void AddUpdateDeleteAndAddTemplate()
        {
            var add = Call("AddOrUpd", "ModuleId", "BM01", "isadd", "1", "datas", "{\"custcode\":\"T301\",\"custname\":\"测试三\",\"phone\":\"1\"}");
            Assert.True((bool)add["success"], add["msg"] as string);
            // After an add, other holds the new record's id.
            var id = (string)add["other"];
            Assert.True((bool)Call("AddOrUpd", "ModuleId", "BM01", "isadd", "0", "datas", "{\"id\":" + id + ",\"custcode\":\"T301\",\"custname\":\"测试三改\",\"phone\":\"2\"}")["success"]);
            Assert.Equal("测试三改", ((Hashtable)Call("GetAddOrUpdData", "ModuleId", "BM01", "idValue", id)["data"])["custname"]);
            Assert.Contains("custname", Col(Rows(Call("GetAddOrUpdFields", "ModuleId", "BM01", "idValue", id)), "name"));
            Assert.True((bool)Call("Delete", "ModuleId", "BM01", "ids", id)["success"]);
            Assert.Equal(0, site.Exec("select count(1) from bas_customer where id=" + id));
            var kept = (string)Call("AddOrUpd", "ModuleId", "BM01", "isadd", "1", "datas", "{\"custcode\":\"T302\",\"custname\":\"测试四\"}")["other"];
            var free = (string)Call("AddOrUpd", "ModuleId", "BM01", "isadd", "1", "datas", "{\"custcode\":\"T303\",\"custname\":\"测试五\"}")["other"];
            // Applying puts kept under audit, so its delete below must fail while free is still
            // deleted.
            Call("BaseApply", "ModuleId", "BM01", "idValue", kept);
            Assert.Equal("数据已提交审核，不能删除", Call("Delete", "ModuleId", "BM01", "ids", kept + "," + free)["msg"]);//前一条的失败不被后一条的成功盖掉
            Assert.Equal(0, site.Exec("select count(1) from bas_customer where id=" + free));
            // A submitted record cannot be deleted through the module, so it is removed with SQL.
            site.Exec("delete bas_customer where id=" + kept);
            Assert.True((bool)Call("SaveModuleAddTpl", "ModuleId", "BM01", "tpl", "{custname}")["success"]);
            Assert.Equal("参数无效:tpl", Call("SaveModuleAddTpl", "ModuleId", "BM01")["msg"]);
        }

        [Fact]
        public void QuerySqlFieldSearchDefaultValueAndEvalCond()
        {
            var s = MD5Util.Encrypt("select id,custname from bas_customer where id<=2", "");
            Assert.Equal("北方机械厂", Col(Rows(Call("ExcAuQuerySql", "s", s, "textField", "custname", "custname", "北方")), "custname"));
            Assert.Equal(2, Rows(Call("ExcAuQuerySql", "s", s, "textField", "custname", "custname", "华东,北方")).Count);
            // The SQL text comes back with {id} filled from record; the query is not run.
            Assert.Equal("select custname from bas_customer where id=2", Call("GetDefaultVal", "val", "select custname from bas_customer where id={id}", "record", "{\"id\":2}")["data"]);
            Assert.Equal("true", Call("EvalCond", "cond", "1+1==2")["data"]);
            Assert.Equal("false", Call("EvalCond", "cond", "3>5")["data"]);
            // The field id is looked up by table and field name, so the test does not rely on a
            // seeded id.
            var fid = site.Exec("select id from p_systemwordbooktab where tab='BM02' and fieldname='cust_id'").ToString();
            Assert.Equal("华东贸易有限公司,北方机械厂", Col(Rows(Call("GetFieldData", "ModuleId", "BM02", "_fId", fid, "w", "")), "custname"));
            // The union returns the phone of the customer chosen in record.
            Assert.Equal("021-55550001", Col(Rows(Call("GetFieldUnionData", "id", fid, "record", "{\"cust_id\":1}")), "phone"));
            Assert.True((bool)Call("ContextMenuClick", "ModuleId", "BM01", "mid", "1", "data", "{\"id\":2}")["success"]);
            Assert.Equal("重要客户", site.Exec("select remark from bas_customer where id=2"));
            Assert.Equal("联系人数：2", Call("ContextMenuClick", "ModuleId", "BM01", "mid", "2", "data", "{\"id\":1}")["msg"]);//存储过程
            Assert.Equal("客户不存在", Call("ContextMenuClick", "ModuleId", "BM01", "mid", "2", "data", "{\"id\":99}")["msg"]);
            Assert.Equal("参数无效:_fId或id", Call("GetFieldData", "ModuleId", "BM01")["msg"]);
        }

        [Fact]
        public void SchemesAndTasks()
        {
            Assert.True((bool)Call("SaveSchemes", "MenuId", "1", "name", "北京客户", "vals", "{\"phone\":\"010\"}")["success"]);
            Assert.False((bool)Call("SaveSchemes", "MenuId", "1", "name", "北京客户", "vals", "{}")["success"]);//同名已存在
            Assert.Equal("{\"phone\":\"010\"}", ((Hashtable)Rows(Call("ModuleSchemes", "MenuId", "1"))[0])["vals"]);
            Assert.True((bool)Call("DeleteSchemes", "MenuId", "1", "name", "北京客户")["success"]);
            Assert.Empty(Rows(Call("ModuleSchemes", "MenuId", "1")));
            Assert.Equal("参数无效:vals", Call("SaveSchemes", "MenuId", "1", "name", "x")["msg"]);
            Assert.True((bool)Call("GetTaskIniParams", "ModuleId", "BM01")["success"]);
            Assert.Contains("PO202601010001", Col(Rows(Call("GetTaskData", "ModuleId", "PO01", "TaskModuleId", "PO01")), "pu_billdocument_id"));
            // Without TaskModuleId no data comes back.
            Assert.Null(Call("GetTaskData", "ModuleId", "PO01")["data"]);
        }

        /// <summary>新单据: 取单据编号, 保存 (明细一行), 返回编号</summary>
        private string NewBill(string supplier)
        {
            var info = (Hashtable)Call("GetBillAddOrUpdInfo", "ModuleId", "PO01", "MenuId", "2")["data"];
            // The bill number is the default value the server puts in the pu_billdocument_id
            // field.
            var no = (string)((ArrayList)info["Main"]).Cast<Hashtable>().First(f => (string)f["name"] == "pu_billdocument_id")["value"];
            var r = Call("SaveBill", "ModuleId", "PO01", "MenuId", "2", "add", "1",
                "master", "{\"pu_billdocument_id\":\"" + no + "\",\"pu_billdate\":\"2026-02-01\",\"pu_supplier\":\"" + supplier + "\",\"pu_amount\":80}",
                "detail", "[{\"pd_goods\":\"笔\",\"pd_qty\":8,\"pd_price\":10,\"pd_amount\":80}]");
            Assert.True((bool)r["success"], r["msg"] as string);
            return (string)r["other"];
        }

        [Fact]
        public void BillNumberSaveDetailApplyAndState()
        {
            var no = NewBill("南方文具");
            // Bill numbers start with PO and today's date.
            Assert.StartsWith("PO" + DateTime.Now.ToString("yyyyMMdd"), no);
            var again = Call("SaveBill", "ModuleId", "PO01", "add", "1", "master", "{\"pu_billdocument_id\":\"" + no + "\",\"pu_supplier\":\"重号\"}",
                "detail", "[{\"pd_goods\":\"尺\",\"pd_qty\":1,\"pd_price\":2,\"pd_amount\":2}]");
            Assert.NotEqual(no, again["other"]);//编号已存在时换新编号
            Assert.Equal("笔", Col(Rows(Call("GetBillDetailData", "ModuleId", "PO01", "idValue", no)), "pd_goods"));
            Assert.Contains("pu_supplier", Col((ArrayList)((Hashtable)Call("GetBillMasterFields", "ModuleId", "PO01", "idValue", no)["data"])["data"], "name"));
            // flowState 1 means the bill was submitted.
            Assert.Equal("1", ((Hashtable)Call("BillApply", "ModuleId", "PO01", "idValue", no)["other"])["flowState"]);
            var state = (Hashtable)Call("GetBillState", "ModuleId", "PO01", "idValue", no, "mtype", "BillModule")["data"];
            Assert.Equal(no, state["billid"]);
            Assert.Equal("选择客户", ((Hashtable)Rows(Call("GetBillSource", "ModuleId", "PO01"))[0])["Title"]);
            Assert.Equal("C001,C002", Col(Rows(Call("GetBillSourceData", "ModuleId", "PO01", "sourceId", "1", "w", " and id<=2")), "custcode"));
            Assert.True((bool)Call("GetBillIniParams", "ModuleId", "PO01", "MenuId", "2")["success"]);
            Assert.Equal("无效模块编号ZZ01", Call("GetBillAddOrUpdInfo", "ModuleId", "ZZ01")["msg"]);
        }

        [Fact]
        public void AuditStepsHistoryBatchAndPush()
        {
            using (var jpush = new PushRecorder())
            {
                // The push address must point at the recorder before any audit sends a push.
                site.InSite(typeof(ErpModuleInSite), "SetAppSetting", "JPushApiUrl", jpush.Url);
                var no = NewBill("审核测试");
                Assert.True((bool)Call("BillApply", "ModuleId", "PO01", "idValue", no)["success"]);
                Assert.True((bool)Call("GetBillAuditIniParams", "ModuleId", "PO01")["success"]);
                Assert.True((bool)Call("GetStepDataCounts", "ModuleId", "PO01")["success"]);
                Assert.Equal("2", ((Hashtable)Call("BillAudit", "ModuleId", "PO01", "idValue", no, "stepCode", "1", "audit", "1", "remark", "同意")["other"])["flowState"]);
                // Passing step 1 moves the bill to step 2.
                Assert.Equal(2, site.Exec("select pu_stepcode from bil_purchase where pu_billdocument_id='" + no + "'"));
                Assert.Equal("部门审核", Col(Rows(Call("GetAuditBackSteps", "ModuleId", "PO01", "stepCode", "2", "idValue", no)), "text"));
                Assert.Contains(no, Col(Rows(Call("GetBillAuditStepData", "ModuleId", "PO01", "stepId", "2")), "pu_billdocument_id"));
                Assert.Equal("笔", Col(Rows(Call("GetAuditDetailData", "detailId", "1", "record", "{\"pu_billdocument_id\":\"" + no + "\"}")), "pd_goods"));
                Assert.Contains("\"alias\":[\"TSX_2\"]", jpush.Bodies("TSX_2"));//审核前的待审人 zhangsan 收到待审数的推送
                // lisi is the step 2 auditor; passing the last step sets pu_stepover.
                Assert.True((bool)As("lisi", "BillAudit", "ModuleId", "PO01", "idValue", no, "stepCode", "2", "audit", "1", "remark", "批准")["success"]);
                Assert.Equal(1, site.Exec("select pu_stepover from bil_purchase where pu_billdocument_id='" + no + "'"));
                Assert.Contains("部门审核", Col(Rows(Call("GetAuditHistory", "ModuleId", "PO01", "idValue", no)), "stepname"));

                var b1 = NewBill("批量一");
                var b2 = NewBill("批量二");
                Call("BillApply", "ModuleId", "PO01", "idValue", b1);
                Call("BillApply", "ModuleId", "PO01", "idValue", b2);
                // The message counts the bills that were audited.
                Assert.Equal("操作成功2条", Call("BatchAudit", "ModuleId", "PO01", "datas", "[{\"idValue\":\"" + b1 + "\",\"stepcode\":\"1\"},{\"idValue\":\"" + b2 + "\",\"stepcode\":\"1\"}]")["msg"]);

                var cust = (string)Call("AddOrUpd", "ModuleId", "BM01", "isadd", "1", "datas", "{\"custcode\":\"T701\",\"custname\":\"审核客户\"}")["other"];
                // Auditing a record that was never applied for is refused.
                Assert.Equal("数据未提交审核", Call("BaseAudit", "ModuleId", "BM01", "idValue", cust, "stepCode", "1")["msg"]);
                Assert.Equal("1", ((Hashtable)Call("BaseApply", "ModuleId", "BM01", "idValue", cust)["other"])["flowState"]);
                Assert.True((bool)Call("GetBaseAuditIniParams", "ModuleId", "BM01")["success"]);
                Assert.True((bool)Call("GetBaseAuditInfo", "ModuleId", "BM01", "idValue", cust, "stepCode", "1")["success"]);
                // audit 0 rejects the record and sets flowState back to 0.
                Assert.Equal("0", ((Hashtable)Call("CommonAudit", "ModuleId", "BM01", "idValue", cust, "stepCode", "1", "audit", "0", "remark", "资料不全")["other"])["flowState"]);
                Assert.Equal("参数无效:stepId或stepCode", Call("BaseAudit", "ModuleId", "BM01", "idValue", cust)["msg"]);
                site.Exec("delete bas_customer where id=" + cust);//其他测试列出全部客户
            }
        }

        [Fact]
        public void FlowChartDataAndOptions()
        {
            var steps = Rows(Call("GetFlowChartData", "ModuleId", "PO01", "ModuleType", "1", "idValue", "PO202601010001"));
            Assert.Equal("部门审核,经理审批", Col(steps, "stepName"));
            Assert.True((bool)Call("UpdateFlowChartOption", "ModuleId", "BM01", "ModuleType", "0", "billType", "0", "options", "{\"nodes\":[{\"id\":1,\"x\":10}]}")["success"]);
            var opt = (Hashtable)Call("GetFlowChartOption", "ModuleId", "BM01", "ModuleType", "0", "billType", "0")["data"];
            // Convert handles any numeric type the JSON parser returns.
            Assert.Equal(10L, Convert.ToInt64(((Hashtable)((ArrayList)((Hashtable)opt["globalCfg"])["nodes"])[0])["x"]));
            Assert.True((bool)Call("UpdatePartFlowChartOption", "ModuleId", "BM01", "ModuleType", "0", "billType", "0", "options", "{\"nodes\":[]}")["success"]);
            Assert.True((bool)Call("GetUpdFlowChartList")["success"]);
            Assert.Equal("参数无效:ModuleType", Call("GetFlowChartData", "ModuleId", "PO01")["msg"]);
        }

        [Fact]
        public void AttachmentLists()
        {
            var token = site.SignIn();
            foreach (var name in new[] { "报价单.txt", "合同九.txt" })
            {
                var b = "----erp9";
                // This is a hand-built multipart body. The boundary is prefixed with "--", the
                // closing one also ends in "--", and the file content is its own name.
                var body = Encoding.UTF8.GetBytes("--" + b + "\r\nContent-Disposition: form-data; name=\"f\"; filename=\"" + name + "\"\r\nContent-Type: text/plain\r\n\r\n" + name + "\r\n--" + b + "--\r\n");
                Assert.Contains("\"success\":true", site.SendRaw("/Api/FileUploadApi.ashx", "method=DoWebUpload&ModuleId=BM01&idValue=2&speciesno=0101&token=" + token, "multipart/form-data; boundary=" + b, body));
            }
            var files = Col(Rows(Call("GetAttcData", "ModuleId", "BM01", "idValue", "2", "specNo", "0101")), "sname");
            Assert.Contains("报价单.txt", files);
            Assert.Contains("合同九.txt", files);
            Assert.Contains("?;zhangsan;", (string)Call("GetAttcFiles", "ModuleId", "BM01", "idValue", "2", "dot", ";")["data"]);//分隔符取自 dot
            Assert.True((bool)Call("GetSpecificAttachModules", "ModuleId", "BM01")["success"]);
            Assert.Equal("参数无效:idValue", Call("GetAttcFiles", "ModuleId", "BM01")["msg"]);
        }

        [Fact]
        public void Desktop()
        {
            Assert.Contains("todo", Col(Rows(Call("GetBSDesktopData")), "itemcode"));
            Assert.Equal("customers", Col(Rows(Call("GetBSDesktopModuleData", "dllcoid", "BM01")), "itemcode"));
            Assert.Equal(2L, Convert.ToInt64(((Hashtable)Call("CheckModuleOrBill", "moduleId", "PO01")["data"])["isbase"]));
            Assert.Equal("plugins.pubbrower.index", ((Hashtable)Call("ConvertDllName", "dllName", "Talsanix.PubBrower.dll")["data"])["moduleName"]);
            Assert.True((bool)Call("UpdCommonUse", "id", "3", "adds", "1", "dels", "")["success"]);
            Assert.Equal("BM01", Col(Rows(Call("GetDeskTopCommonUse", "id", "3")), "dllcoid"));
            Assert.True((bool)As("管理员", "GetBSDesktopAdminBase")["success"]);
            Assert.Equal("没有权限访问！", Call("GetBSDesktopAdminBase")["msg"]);
            Assert.Contains("BM01", Col(Rows(Call("GetDeskQueryResult", "textField", "q", "q", "客户")), "target_modid"));
            Assert.Equal("错误的table参数", Call("DeleteBSDesktop", "table", "bad", "ids", "1")["msg"]);
            Assert.Equal("没有权限访问！", Call("DeleteBSDesktop", "table", "admin", "ids", "1")["msg"]);
        }

        [Fact]
        public void PrintTemplatesAndDownloadCount()
        {
            Assert.Equal("{\"panels\":[]}", ((Hashtable)Call("GetWebPrintInfo", "ModuleId", "PO01", "name", "采购申请单", "record", "{}")["data"])["content"]);
            var id = (string)Call("AddOrUpdWebPrint", "ModuleId", "BM01", "name", "客户标签", "content", "{\"panels\":[1]}")["data"];
            Assert.Equal("客户标签", site.Exec("select printname from p_systemwebprint where id=" + id));
            // Reading the count first keeps the test independent of earlier downloads.
            var before = Convert.ToInt32(site.Exec("select downloadCount from p_systemwebprint where id=1"));
            Assert.True((bool)Call("UpdDownLoadCount", "ModuleId", "PO01", "idValue", "1")["success"]);
            Assert.Equal(before + 1, Convert.ToInt32(site.Exec("select downloadCount from p_systemwebprint where id=1")));
            Assert.True((bool)Call("GetPrintSta", "pid", "1")["success"]);
            Assert.Equal("参数无效:name", Call("GetWebPrintInfo", "ModuleId", "PO01")["msg"]);
        }

        [Fact]
        public void ExportWithDetails()
        {
            var data = (Hashtable)Call("GetExportData", "ModuleId", "BM01", "w", " and id<=2", "midAnddids", "{\"BM01\":1}")["data"];
            Assert.Equal(2, ((ArrayList)data["mainData"]).Count);
            Assert.Equal("王经理,赵会计,钱厂长", Col((ArrayList)((Hashtable)data["detailData"])["1"], "contactname"));
        }

        [Fact]
        public void MapAreas()
        {
            Assert.Equal("310000", Col(Rows(Call("GetArea", "cityname", "上海")), "code"));
            Assert.Equal("310115", Col((ArrayList)((Hashtable)Rows(Call("GetAreasToTree", "cityname", "上海市"))[0])["children"], "speciesno"));
            Assert.True((bool)Call("UpdateArea", "id", "110101", "data", "{\"short_name\":\"东城\"}")["success"]);
            Assert.False((bool)Call("UpdateArea", "id", "110101", "data", "{\"id\":1}")["success"]);//不许改的列
            Assert.Equal("东城区", Col(Rows(Call("GetAreaChildren", "id", "110000")), "name"));
            Assert.Equal("参数无效:cityname", Call("GetAreas")["msg"]);
        }

        [Fact]
        public void AuditMessages()
        {
            Assert.Contains("采购申请单 PO202601010001 等待审核", Col(Rows(As("管理员", "GetAuditMsgTab")), "AuditMessages"));
            Assert.True((bool)Call("SeeOneAuditMsg", "ModuleId", "PO01", "idValue", "PO202601010001")["success"]);
            Assert.True((bool)As("管理员", "SeeAllAuditMsg")["success"]);
            // After SeeAllAuditMsg, user 1 has no unread messages left.
            Assert.Equal(0, site.Exec("select count(1) from p_systemmessagetab where NoticeUserID=1 and isnull(ReadFlag,0)=0"));
            Assert.Equal("PO202601010001", ((Hashtable)Call("GetMsg", "id", "1")["data"])["idvalue"]);
            Assert.Equal("消息不存在", Call("GetMsg", "id", "999")["msg"]);
        }

        [Fact]
        public void RolesUsersAndRights()
        {
            Assert.Contains("业务员", Col(Rows(Call("GetRoles")), "rolename"));
            var role = (string)Call("SaveRoles", "add", "1", "datas", "[{\"rolename\":\"采购员\",\"enableflag\":0}]")["other"];
            // User 1 is listed as 管理员 in GetRoleUsers below.
            Assert.True((bool)Call("SaveRoleUser", "datas", "[{\"roleId\":" + role + ",\"userId\":1}]")["success"]);
            Assert.Equal("管理员", Col(Rows(Call("GetRoleUsers", "roleId", role)), "username"));
            Assert.True((bool)Call("SaveRoles", "datas", "[{\"id\":" + role + ",\"readpurview\":\"3\",\"editpurview\":\"2\"}]")["success"]);
            Assert.Equal("zh", Col(Rows(Call("GetUsers", "name", "zh")), "employeename").Substring(0, 2));
            Assert.True((bool)Call("DelRoleUser", "idValue", role)["success"]);
            Assert.True((bool)Call("DelRole", "idValue", role)["success"]);
            Assert.DoesNotContain("采购员", Col(Rows(Call("GetRoles")), "rolename"));
            Assert.Equal("参数无效:userId", Call("GetUserPrev")["msg"]);
        }

        [Fact]
        public void Comments()
        {
            Assert.True((bool)Call("SaveComment", "record", "{\"moduleid\":\"BM01\",\"keyvalue\":\"2\",\"stepcode\":1,\"comment_text\":\"价格已确认\",\"commenttype\":0,\"operatorid\":2,\"operatorname\":\"zhangsan\"}")["success"]);
            Assert.Equal("价格已确认", Col((ArrayList)Call("GetCommentList", "ModuleId", "BM01", "idValue", "2", "stepCode", "1")["data"], "content"));
            // An unknown record gives an empty list, not a failure.
            Assert.Empty((ArrayList)Call("GetCommentList", "ModuleId", "BM01", "idValue", "none")["data"]);
        }

        // 明细表格, 有空字段的记录, 删除桌面项, 打印任务, 未知右键菜单, 配置示例
        [Fact]
        public void DetailGridWithColumns()
        {
            // These three calls must describe the same detail grid with the same columns.
            var lists = new[] { Rows(Call("GetModuleDetail", "ModuleId", "BM01")),
                (ArrayList)((Hashtable)Call("GetModuleIniParams", "ModuleId", "BM01", "MenuId", "1")["data"])["Details"],
                (ArrayList)((Hashtable)Call("GetAddOrUpdFields", "ModuleId", "BM01", "idValue", "1", "details", "1")["other"])["Details"] };
            foreach (var list in lists)
            {
                var grid = (Hashtable)Assert.Single(list);
                Assert.Equal("联系人", grid["title"]);
                Assert.Equal("contactname,mobile,title", Col((ArrayList)grid["columns"], "name"));
            }
        }

        [Fact]
        public void RecordWithEmptyFieldListed()
        {
            var id = (string)Call("AddOrUpd", "ModuleId", "BM01", "isadd", "1", "datas", "{\"custcode\":\"T1502\",\"custname\":\"无电话\",\"phone\":\"\"}")["other"];
            // A record with an empty field must still be listed by both calls.
            Assert.Equal("T1502", Col(Rows(Call("GetModuleData", "ModuleId", "BM01", "w", " and id=" + id)), "custcode"));
            Assert.Contains("T1502", Col(Rows(Call("GanttGetModuleData", "ModuleId", "BM01")), "custcode"));
            Call("Delete", "ModuleId", "BM01", "ids", id);//其他测试列出全部客户
        }

        [Fact]
        public void DeletedDesktopItemHidden()
        {
            Assert.Contains("customers", Col(Rows(As("lisi", "GetBSDesktopData")), "itemcode"));
            // operatorId 3 is lisi's desktop entry.
            var id = site.Exec("select id from P_SystemOperFirstPageTab where operatorId=3 and itemCode='customers'").ToString();
            Assert.True((bool)As("lisi", "DeleteBSDesktop", "table", "extend", "ids", id)["success"]);
            Assert.DoesNotContain("customers", Col(Rows(As("lisi", "GetBSDesktopData")), "itemcode"));
        }

        [Fact]
        public void PrintJobRecordAndData()
        {
            // Requesting print info records a print job that stores the record id.
            var printId = Convert.ToString(((Hashtable)Call("GetPrintInfo", "ModuleId", "BM01", "name", "客户卡片", "record", "{\"id\":1}")["data"])["printId"]);
            Assert.Equal("1", site.Exec("select billdocumentId from p_systemWebPrintTab where id=" + printId));
            var data = (Hashtable)Call("GetWebPrintInfo", "ModuleId", "BM01", "name", "客户卡片", "record", "{\"id\":1}", "printId", printId)["other"];
            Assert.Equal("华东贸易有限公司", data["custname"]);
        }

        [Fact]
        public void ContextMenuUnknownId()
        {
            var r = Call("ContextMenuClick", "ModuleId", "BM01", "mid", "999", "data", "{\"id\":1}");
            Assert.False((bool)r["success"]);
            // An unknown menu id gives a proper message, not the generic server error.
            Assert.DoesNotContain("服务器错误", r["msg"] + "");
        }

        [Fact]
        public void CardGroupTaskColumnsAndTimeEvents()
        {
            Assert.Equal("基本信息", ((Hashtable)Assert.Single(Rows(Call("GetModuleCardGroup", "ModuleId", "BM01"))))["groupName"]);
            Assert.Equal("pu_billdocument_id,pu_supplier,pu_amount", Col(Rows(Call("GetTaskColumns", "ModuleId", "PO01", "TaskModuleId", "PO01")), "name"));
            Assert.NotEmpty(Rows(Call("GetTimeEvent")));
            Assert.Equal("BM01", Col(Rows(Call("GetTimeChangeList")), "dllcoid"));
        }

        // 审核: 拒绝的审核不改数据, 审核人保存步骤字段, 知会确认, 通过后推送下一步的审核人

        [Fact]
        public void RefusedBillAuditSavesNothing()
        {
            var no = NewBill("拒绝审核");
            Call("BillApply", "ModuleId", "PO01", "idValue", no);
            // Each audit also posts master and detail edits, which must be saved only if the audit
            // is accepted.
            Func<string, string, string, Hashtable> audit = (user, step, remark) => As(user, "BillAudit", "ModuleId", "PO01", "idValue", no, "stepCode", step,
                "master", "{\"pu_billdocument_id\":\"" + no + "\",\"pu_remark\":\"" + remark + "\"}", "detail", "[{\"pd_goods\":\"笔\",\"pd_qty\":8,\"pd_price\":10,\"pd_amount\":80}]");
            var saved = "select isnull(pu_remark,'') from bil_purchase where pu_billdocument_id='" + no + "'";
            Assert.False((bool)audit("lisi", "1", "李四")["success"]);//不是当前步骤的审核人
            // The refused audit left pu_remark untouched.
            Assert.Equal("", site.Exec(saved));
            Assert.True((bool)audit("zhangsan", "1", "张三")["success"]);
            // lisi finishes step 2 without sending any edits.
            Assert.True((bool)As("lisi", "BillAudit", "ModuleId", "PO01", "idValue", no, "stepCode", "2")["success"]);
            Assert.Equal("数据已审核完成", audit("lisi", "2", "李四")["msg"]);
            // The remark is the one saved at step 1; the audit after completion changed nothing.
            Assert.Equal("张三", site.Exec(saved));
        }

        [Fact]
        public void BaseAuditSavesTheStepFields()
        {
            var cust = (string)Call("AddOrUpd", "ModuleId", "BM01", "isadd", "1", "datas", "{\"custcode\":\"T702\",\"custname\":\"审核改字段\"}")["other"];
            Call("BaseApply", "ModuleId", "BM01", "idValue", cust);
            var r = Call("BaseAudit", "ModuleId", "BM01", "idValue", cust, "stepCode", "1", "audit", "1", "datas", "{\"id\":" + cust + ",\"remark\":\"审核时改\"}");
            Assert.True((bool)r["success"], r["msg"] as string);
            Assert.Equal("审核时改", site.Exec("select remark from bas_customer where id=" + cust));
            site.Exec("delete bas_customer where id=" + cust);//其他测试列出全部客户 (审核完成的记录不能从模块删除)
        }

        [Fact]
        public void BaseAuditWindowShowsTheStepsDetailTab()
        {
            var cust = (string)Call("AddOrUpd", "ModuleId", "BM01", "isadd", "1", "datas", "{\"custcode\":\"T703\",\"custname\":\"审核明细页\"}")["other"];
            Call("BaseApply", "ModuleId", "BM01", "idValue", cust);
            var tabs = (ArrayList)((Hashtable)Call("GetBaseAuditInfo", "ModuleId", "BM01", "idValue", cust)["data"])["rightTabs"];
            var grid = (Hashtable)Assert.Single(tabs);//第 1 步配置了 联系人 明细 (种子数据)
            Assert.Equal("联系人", grid["title"]);
            Assert.Equal("contactname,mobile,title", Col((ArrayList)grid["columns"], "name"));
            Call("BaseAudit", "ModuleId", "BM01", "idValue", cust, "stepCode", "1", "audit", "1");
            // Step 2 has no detail tab, so lisi sees none once step 1 is passed.
            Assert.Empty((ArrayList)((Hashtable)As("lisi", "GetBaseAuditInfo", "ModuleId", "BM01", "idValue", cust)["data"])["rightTabs"]);
            site.Exec("delete bas_customer where id=" + cust);//其他测试列出全部客户
        }

        [Fact]
        public void StepAndAuditorComfirmOpersSeeTheMessage()
        {
            var no = NewBill("知会");
            Call("BillApply", "ModuleId", "PO01", "idValue", no);
            // comfirmOpers adds 管理员 as a notified user for this audit.
            Assert.True((bool)Call("BillAudit", "ModuleId", "PO01", "idValue", no, "stepCode", "1", "comfirmOpers", "管理员")["success"]);
            Assert.True((bool)Call("SeeOneAuditMsg", "ModuleId", "PO01", "idValue", no)["data"]);//步骤 2 的知会人 (种子数据)
            Assert.True((bool)As("管理员", "SeeOneAuditMsg", "ModuleId", "PO01", "idValue", no)["data"]);//审核人指定的知会人
            // lisi is neither a notified user of the step nor one named by the auditor.
            Assert.False((bool)As("lisi", "SeeOneAuditMsg", "ModuleId", "PO01", "idValue", no)["data"]);
        }

        [Fact]
        public void PassPushesTheNextAuditorWithHerCount()
        {
            using (var jpush = new PushRecorder())
            {
                site.InSite(typeof(ErpModuleInSite), "SetAppSetting", "JPushApiUrl", jpush.Url);
                var no = NewBill("推送");
                Call("BillApply", "ModuleId", "PO01", "idValue", no);
                Assert.True((bool)Call("BillAudit", "ModuleId", "PO01", "idValue", no, "stepCode", "1")["success"]);
                // The count is read from the database after the pass. The trailing comma keeps a
                // total of 1 from matching 10.
                var total = "\"total\":" + site.Exec("select count(1) from wms_billflowoper where stepover=0 and modid='PO01' and operators='lisi'") + ",";
                // Both the alias and the total must be in the same push, not just somewhere in the
                // text received.
                Assert.Contains(jpush.Bodies(total).Split('\n'), l => l.Contains("\"alias\":[\"TSX_3\"]") && l.Contains(total));//lisi 待审的单据数
            }
        }

        /// <summary>本机的极光推送替身: 记下 POST 的内容</summary>
        private sealed class PushRecorder : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly StringBuilder bodies = new StringBuilder();
            public readonly string Url;

            public PushRecorder()
            {
                // Binding to port 0 lets the OS pick a free port, which is then released so
                // HttpListener can take it.
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                var port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                Url = "http://127.0.0.1:" + port + "/v3/push";
                // The prefix is the root, so a request to any path on this port is recorded,
                // /v3/push included.
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                listener.BeginGetContext(OnRequest, null);
            }

            private void OnRequest(IAsyncResult ar)
            {
                try
                {
                    var ctx = listener.EndGetContext(ar);
                    // Listening starts again before the body is read, so a push that arrives
                    // meanwhile is still accepted.
                    listener.BeginGetContext(OnRequest, null);
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    {
                        // Each body goes on its own line, which lets callers split the text into
                        // single pushes.
                        lock (bodies) bodies.AppendLine(reader.ReadToEnd());
                    }
                    var answer = Encoding.UTF8.GetBytes("{\"sendno\":\"0\",\"msg_id\":\"1\"}");
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
                catch (ObjectDisposedException) { }
                catch (HttpListenerException) { }
            }

            /// <summary>到此为止收到的内容 (推送可能稍后才到: 最多等 20 秒 expect 出现)</summary>
            public string Bodies(string expect)
            {
                // Waits 200 × 100 ms = 20 s at most. If expect never shows up, the text received
                // so far is still returned, and the caller's assertion reports it.
                for (int i = 0; i < 200 && !Text().Contains(expect); i++) System.Threading.Thread.Sleep(100);
                return Text();
            }

            private string Text()
            {
                lock (bodies) return bodies.ToString();
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }

    /// <summary>在网站的应用域里执行</summary>
    public static class ErpModuleInSite
    {
        /// <summary>改网站的一项 appSettings (测试时把外部服务地址指到本机替身)</summary>
        public static string SetAppSetting(string key, string value)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            // AppSettings is read-only once loaded. Clearing the non-public IsReadOnly flag lets
            // the test overwrite a key in memory for the running site; the config file on disk is
            // not changed.
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            settings[key] = value;
            return value;
        }
    }
}
