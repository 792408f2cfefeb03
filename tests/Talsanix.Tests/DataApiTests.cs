/*
 * Integration tests for pushing record events to configured HTTP APIs. Each DataApiDb gives its
 * owner a new database with one p_SystemTab row, and UpdateImpl.CheckUpdate creates the API
 * configuration tables in it. DataApiSiteFixture inserts API rows that point at a local
 * ApiEndpoint listener, copies the test binaries into a temporary site folder, and writes a
 * web.config whose connection string targets that database. It then hosts DataApiSite in an
 * ASP.NET application domain and raises save and audit events through that proxy. Tests poll
 * ApiEndpoint.Wait for the recorded requests and read the result and log tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Hosting;
using Talsanix.Data.ADO.Template;
using Talsanix.Data.Api;
using Talsanix.Data.Api.BLL;
using Talsanix.Web.Core.Entities;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Enums;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>SQL Server 替身上的新库, 有 p_SystemTab 一行 (接口表版本号 SysApiVersion 记在这里)</summary>
    public class DataApiDb : IDisposable
    {
        /// <summary>
        /// Owns the database for the lifetime of this object, and Dispose releases it; every
        /// DbTemplate built by Db() connects through this host's connection string.
        /// </summary>
        private readonly SqlServerStandInHost host = new SqlServerStandInHost();
        public string ConStr { get { return host.ConnectionString; } }

        public DataApiDb()
        {
            // The single row is where the upgrade later stores SysApiVersion, which the upgrade
            // test reads with select top 1; with no row that scalar read would return null.
            Db().ExecuteNonQuery("create table p_SystemTab (id int identity primary key, ClientCode varchar(100)); insert into p_SystemTab (ClientCode) values ('T')");
        }

        public DbTemplate Db()
        {
            // A new DbTemplate is built on each call with the SqlClient provider name, so callers
            // don't share one instance.
            return new DbTemplate(ConStr, "System.Data.SqlClient");
        }

        public DataTable Rows(string sql)
        {
            return Db().ExecuteDataTable(sql);
        }

        public void Dispose()
        {
            host.Dispose();
        }
    }

    /// <summary>本机接口: 记下收到的请求, /token 返回令牌, 其他返回 code=0 和 data 数组</summary>
    public class ApiEndpoint : IDisposable
    {
        public class Req { public string Path, Query, Token, Body; }

        public readonly int Port = WebCoreSite.FreePort();
        private readonly HttpListener listener = new HttpListener();
        private readonly List<Req> got = new List<Req>();

        public ApiEndpoint()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            // Starts the accept loop; each callback re-arms BeginGetContext before reading its own
            // request, so later requests are accepted while this one is answered.
            listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener, the pending callback's EndGetContext throws;
            // returning here ends the loop instead of re-arming it.
            try { ctx = listener.EndGetContext(ar); } catch (Exception) { return; }
            listener.BeginGetContext(OnRequest, null);
            var req = new Req { Path = ctx.Request.Url.AbsolutePath, Query = ctx.Request.Url.Query, Token = ctx.Request.Headers["X-Token"] };
            using (var sr = new StreamReader(ctx.Request.InputStream)) req.Body = sr.ReadToEnd();
            // Callbacks add from thread-pool threads while Wait reads on the test thread, so both
            // sides take this lock.
            lock (got) got.Add(req);
            // /token answers with token T-1, which the v2 test expects in access_token. Every
            // other path gets code 0 and a two-item data array, which the finishing actions turn
            // into the x1 and x2 rows of t_apiresult.
            var answer = req.Path == "/token" ? "{\"code\":\"0\",\"token\":\"T-1\"}" : "{\"code\":\"0\",\"msg\":\"ok\",\"data\":[{\"no\":\"x1\"},{\"no\":\"x2\"}]}";
            var bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.KeepAlive = false;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>等到 path 收到 count 个请求 (最多 ms 毫秒), 返回收到的</summary>
        public List<Req> Wait(string path, int count, int ms)
        {
            // Returns every request ever recorded for the path, not only those after the call,
            // because the fixture is shared. A short second call with a higher count proves no
            // extra request came: Wait("/v2", 2, 1500) still holding one item after 1.5 s means
            // only one push happened.
            var end = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                List<Req> list;
                // Filters a snapshot taken under the lock, so the returned list is not changed by
                // later requests.
                lock (got) list = got.Where(r => r.Path == path).ToList();
                if (list.Count >= count || DateTime.Now > end) return list;
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Closing the listener also ends the accept loop through the exception path in
            // OnRequest.
            listener.Close();
        }
    }

    /// <summary>网站应用域里的入口: 应用启动, 模块保存记录 (事件经 ModuleEventImpl 分发, 处理类从 bin 中找到)</summary>
    public class DataApiSite : MarshalByRefObject
    {
        /// <summary>
        /// Runs inside the hosted application domain and is called through a MarshalByRefObject
        /// proxy. The fixture calls it once before any event; the loop APIs fire with no other
        /// trigger in the loop test.
        /// </summary>
        public void AppStart()
        {
            ModuleEventImpl.Instance.App_Start(this, EventArgs.Empty);
        }

        /// <summary>模块 moduleId 保存 (新增) 了一条记录</summary>
        public void Save(string moduleId, string idValue, string code)
        {
            // The code entry feeds the {code} placeholders of the v1/v2 parameters and the v2
            // condition. The event is raised as ActionType.Add with a successful BaseResponse.
            var module = new ModuleBase { ModuleId = moduleId, IdValue = idValue, MasterData = new Hashtable { { "id", idValue }, { "code", code } } };
            ModuleEventImpl.Instance.CallAfterModuleDataChange(module, ActionType.Add, new BaseResponse(true, ""));
        }

        /// <summary>模块 moduleId 的记录审核了一步 (direction: F 通过, R 不通过)</summary>
        public void Audit(string moduleId, string idValue, string direction)
        {
            // Only Direction differs between a pass (F) and a rejection (R); the audit test
            // expects only F to reach the eTypeCode 31 APIs.
            var module = new ModuleBase { ModuleId = moduleId, IdValue = idValue, MasterData = new Hashtable { { "id", idValue } } };
            ModuleEventImpl.Instance.CallAfterModuleAuditStateChange(module, new BillStateEn { Direction = direction }, new BaseResponse(true, ""));
        }

        /// <summary>
        /// A null lease keeps the cross-domain proxy alive for the whole fixture instead of letting
        /// remoting expire it between tests.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>接口表升级, 接口配置读取 (替身库)</summary>
    [Collection("DataApi")]
    public class DataApiUpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test upgrades its own new database.
        /// </summary>
        private readonly DataApiDb db = new DataApiDb();

        [Fact]
        public void UpgradeCreatesApiTablesOnce()
        {
            // The first CheckUpdate reports an upgrade and the second reports none, which shows
            // the stored version stops a re-run.
            Assert.True(new UpdateImpl { dbOperator = db.Db() }.CheckUpdate());
            Assert.False(new UpdateImpl { dbOperator = db.Db() }.CheckUpdate());
            Assert.Equal("1.0.0.5", db.Db().ExecuteScalar("select top 1 SysApiVersion from p_SystemTab").ToString());
            // 错误日志: id 为标识列, logId 记日志表的 id
            var cols = db.Rows("select name from syscolumns where id=object_id('p_systemEventApiErrorLogTab')").AsEnumerable().Select(r => r[0].ToString()).ToList();
            Assert.Contains("logId", cols);
            // COLUMNPROPERTY returns 1 only when id is an identity column.
            Assert.Equal(1, db.Db().ExecuteScalar("select COLUMNPROPERTY(object_id('p_systemEventApiErrorLogTab'),'id','IsIdentity')"));
            // ApiModel/ApiPmModel 读的字段都已建
            Assert.Equal(0, db.Rows("select dynamicToken, repeaterUrl, tokenApiId, customMsg, condition from p_systemEventApiTab").Rows.Count);
            Assert.Equal(0, db.Rows("select valueEncryptType, unionPmsId, pmsDataSource from P_systemEventApiPmsTab").Rows.Count);
        }

        [Fact]
        public void ConfigReadsFilterByEventModuleAndState()
        {
            new UpdateImpl { dbOperator = db.Db() }.CheckUpdate();
            // Identity values follow insert order, so a to d get ids 1 to 4 and the parameter and
            // action rows attach to a. The asserts expect GetApi to match the module code in the
            // dllcoid list, to let '-1' match any module, and to sort by orderValue: module 13
            // gives b (order 1) then a (order 2), module 14 gives only b, and c is left out by its
            // eType.
            db.Db().ExecuteNonQuery(@"insert into p_systemEventApiTab (title,dllcoid,actionType,eType,ver,orderValue) values ('a','12,13',0,'AfterModuleDataChange',null,2);
                insert into p_systemEventApiTab (title,dllcoid,actionType,eType,ver,orderValue) values ('b','-1',0,'AfterModuleDataChange',1,1);
                insert into p_systemEventApiTab (title,dllcoid,actionType,eType,ver,orderValue) values ('c','13',0,'AfterModuleDataDelete',1,3);
                insert into p_systemEventApiTab (title,dllcoid,actionType,eType,ver,orderValue) values ('d','',1,'',2,4);
                insert into P_systemEventApiPmsTab (apiId,pmType,name,value) values (1,0,'code','{code}');
                insert into p_systemEventApiActionTab (apiId,atype,action,orderValue,[disable]) values (1,0,'@select 1',1,0);
                insert into p_systemEventApiActionTab (apiId,atype,action,orderValue,[disable]) values (1,1,'@select 2',2,1);");
            var impl = new DataImpl { dbOperator = db.Db() };
            Assert.Equal(new[] { "b", "a" }, impl.GetApi("AfterModuleDataChange", "13", "").AsEnumerable().Select(r => r["title"].ToString()));
            Assert.Equal(new[] { "b" }, impl.GetApi("AfterModuleDataChange", "14", "").AsEnumerable().Select(r => r["title"].ToString()));
            Assert.Equal("c", impl.GetApiById(3).Rows[0]["title"]);
            // Only d has actionType 1, and its ver is 2, so (1, 2) finds it and (1, 1) finds
            // nothing.
            Assert.Equal(new[] { "d" }, impl.GetApiByType(1, 2).AsEnumerable().Select(r => r["title"].ToString()));
            Assert.Equal(0, impl.GetApiByType(1, 1).Rows.Count);
            Assert.Equal("{code}", impl.GetApiPms(1).Rows[0]["value"]);
            // Action 1 has two rows, but the one with [disable]=1 is not returned.
            Assert.Equal(1, impl.GetApiAction(1).Rows.Count);
        }

        public void Dispose()
        {
            db.Dispose();
        }
    }

    /// <summary>替身库 + 本机接口 + 网站应用域; 配置 v1/v2 事件接口, v2 令牌接口, v1/v2 循环接口, 然后应用启动 (ApiHandler.App_Start)</summary>
    public class DataApiSiteFixture : IDisposable
    {
        public readonly DataApiDb Db = new DataApiDb();
        public readonly ApiEndpoint Api = new ApiEndpoint();
        public readonly DataApiSite Site;
        public int V1Id, V2Id;
        /// <summary>
        /// A unique temporary folder becomes the physical root of the hosted site.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "api_" + Guid.NewGuid().ToString("N"));

        public DataApiSiteFixture()
        {
            // The upgrade must run first, because AddApi inserts into the tables it creates.
            new UpdateImpl { dbOperator = Db.Db() }.CheckUpdate();
            var url = "http://127.0.0.1:" + Api.Port;
            var db = Db.Db();
            // Finishing actions insert here; src records which API and record produced each row,
            // such as v1-7.
            db.ExecuteNonQuery("create table t_apiresult (id int identity primary key, no varchar(50), src varchar(50))");
            // Doubled braces are literal braces in the interpolated string, and doubled single
            // quotes are quotes inside the SQL literal. pmType 0 rows go into the JSON body; the
            // test sees total 5 from '@select 2+3'. pmType 2 becomes the X-Token header, and
            // pmType 1 reads success from the response code field, which is checked against
            // isSucceedCond '0'. The finishing action runs once per item of the data array.
            V1Id = AddApi("url,dllcoid,reqDataType,resDataType,method,actionType,eType,eTypeCode,ver,isSucceedCond,finshAction,finshDataPm,finshDataType,disableTag",
                $"'{url}/v1?id={{idvalue}}','12',1,1,1,0,'AfterModuleDataChange',1,1,'0','@insert into t_apiresult (no,src) values (''{{no}}'',''v1-{{idvalue}}'')','data',1,1",
                "0,'code','{code}'", "0,'total','@select 2+3'", "2,'X-Token','v1'", "1,'success','code'");
            // Token API with actionType 2 and ver 2; it maps result to the token field. V2 names
            // it through tokenApiId, and its token T-1 is written to dynamicToken and put into
            // {token}.
            var tokenId = AddApi("url,reqDataType,resDataType,method,actionType,ver,isSucceedCond,disableTag",
                $"'{url}/token',1,1,1,2,2,'0',1", "1,'success','code'", "1,'result','token'");
            // The dataSource query yields billid and code for the placeholders. The condition
            // compares '{code}' with 'A1', so saving code B2 sends nothing. pmType 3 puts bill
            // into the query string, which the test sees as bill=8.
            V2Id = AddApi("url,dllcoid,reqDataType,resDataType,method,actionType,eType,eTypeCode,ver,dataSource,condition,isSucceedCond,tokenApiId,finshAction,finshDataPm,finshDataType,disableTag",
                $"'{url}/v2?access_token={{token}}','12',1,1,1,0,'AfterModuleDataChange',0,2,'@select ''{{idvalue}}'' as billid, ''{{code}}'' as code','''{{code}}''=''A1''','0',{tokenId},'@insert into t_apiresult (no,src) values (''{{no}}'',''v2-{{billid}}'')','data',1,1",
                "0,'code','{code}'", "2,'X-Token','v2'", "3,'bill','{billid}'", "1,'success','code'");
            // 审核事件接口 (eTypeCode 31 = 审核通过): v1 /a1, v2 /a2
            AddApi("url,dllcoid,reqDataType,resDataType,method,actionType,eType,eTypeCode,ver,isSucceedCond,disableTag",
                $"'{url}/a1?id={{idvalue}}','14',1,1,1,0,'AfterModuleAuditStateChange',31,1,'0',1", "1,'success','code'");
            AddApi("url,dllcoid,reqDataType,resDataType,method,actionType,eType,eTypeCode,ver,isSucceedCond,disableTag",
                $"'{url}/a2','14',1,1,1,0,'AfterModuleAuditStateChange',31,2,'0',1", "3,'id','{idvalue}'", "1,'success','code'");
            // Loop APIs (actionType 1) with actionDelay 3000 and 1000. The loop test waits up to
            // 30 s for three calls of each.
            AddApi("url,reqDataType,resDataType,method,actionType,actionDelay,ver,disableTag", $"'{url}/loop1',1,1,0,1,3000,1,1");
            AddApi("url,reqDataType,resDataType,method,actionType,actionDelay,ver,isSucceedCond,disableTag", $"'{url}/loop2',1,1,0,1,1000,2,'0',1", "1,'success','code'");

            // 网站: web.config 的默认连接指向替身库, bin 为测试输出的程序集 (含 Talsanix.Data.Api)
            var bin = Directory.CreateDirectory(Path.Combine(dir, "bin")).FullName;
            // Copies every .dll and .so from the test output into the site's bin, so the hosted
            // domain can load DataApiSite and the API handlers.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                if (file.EndsWith(".dll") || file.EndsWith(".so")) File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(dir, "web.config"), "<?xml version=\"1.0\"?><configuration><connectionStrings><add name=\"ConnectionString\" connectionString=\""
                + Db.ConStr + "\" providerName=\"System.Data.SqlClient\" /></connectionStrings></configuration>");
            // CreateApplicationHost loads DataApiSite from the copied bin and returns a proxy to
            // the instance in the new domain.
            Site = (DataApiSite)ApplicationHost.CreateApplicationHost(typeof(DataApiSite), "/", dir);
            Site.AppStart();
        }

        private int AddApi(string cols, string values, params string[] pms)
        {
            var db = Db.Db();
            // max(id) gives the new row's id because setup runs on one thread. Each pms entry is a
            // pmType,name,value fragment appended after that id.
            db.ExecuteNonQuery($"insert into p_systemEventApiTab ({cols}) values ({values})");
            var id = Convert.ToInt32(db.ExecuteScalar("select max(id) from p_systemEventApiTab"));
            foreach (var pm in pms)
                db.ExecuteNonQuery($"insert into P_systemEventApiPmsTab (apiId,pmType,name,value) values ({id},{pm})");
            return id;
        }

        public void Dispose()
        {
            // A failed folder delete is ignored, so the listener and database are still released.
            try { Directory.Delete(dir, true); } catch (IOException) { }
            Api.Dispose();
            Db.Dispose();
        }
    }

    /// <summary>v1 事件推送, v2 事件/循环推送 (条件, 令牌接口, 参数, 返回解析, 完成操作, 日志), 启动时的循环接口</summary>
    [Collection("DataApi")]
    public class DataApiPushTests : IClassFixture<DataApiSiteFixture>
    {
        private readonly DataApiSiteFixture f;

        /// <summary>
        /// One fixture serves every test in the class, so requests and log rows build up. Each test
        /// uses its own record ids (7; 8 and 9; 5 and 6) and filters by query.
        /// </summary>
        public DataApiPushTests(DataApiSiteFixture f)
        {
            this.f = f;
        }

        [Fact]
        public void SavingARecordPushesTheV1EventApiAndWritesLogs()
        {
            f.Site.Save("12", "7", "A1");

            // Picks the request for record 7 by its query, since /v1 may hold requests from other
            // saves.
            var v1 = f.Api.Wait("/v1", 1, 20000).Single(r => r.Query == "?id=7");
            Assert.Equal("v1", v1.Token);
            var body = Newtonsoft.Json.Linq.JObject.Parse(v1.Body);
            Assert.Equal("A1", body["code"].ToString());
            Assert.Equal("5", body["total"].ToString());
            // 完成操作对返回的 data 数组逐项执行, 日志记成功
            Assert.Equal(new[] { "x1", "x2" }, f.Db.Rows("select no from t_apiresult where src='v1-7' order by id").AsEnumerable().Select(r => r["no"].ToString()));
            var log = f.Db.Rows("select succeed, returnCode, action, pushState from p_systemEventApiLogTab where eventId=" + f.V1Id).Rows[0];
            Assert.Equal("True/0/手动推送/首次推送", log["succeed"] + "/" + log["returnCode"] + "/" + log["action"] + "/" + log["pushState"]);
            // xml 返回按 {节点.属性} 取值: 节点或属性不存在时取空
            var xml = "<r code=\"9\"><res code=\"0\"/></r>";
            // {res.code} reads the code attribute of the res element, so the root's code 9 is not
            // used.
            Assert.Equal("0", Talsanix.Data.Api.util.ApiUtil.GetXmlValueStr("{res.code}", xml));
            Assert.Equal("", Talsanix.Data.Api.util.ApiUtil.GetXmlValueStr("{other.code}", xml));
            Assert.Equal("", Talsanix.Data.Api.util.ApiUtil.GetXmlValueStr("{res.msg}", xml));
        }

        [Fact]
        public void SavingARecordPushesTheV2EventApiWithTokenAndCondition()
        {
            f.Site.Save("12", "8", "A1");

            // Exactly one token request is expected before the v2 push.
            Assert.Single(f.Api.Wait("/token", 1, 20000));
            var v2 = f.Api.Wait("/v2", 1, 20000).Single();
            Assert.Contains("access_token=T-1", v2.Query);
            Assert.Contains("bill=8", v2.Query);
            Assert.Equal("v2", v2.Token);
            Assert.Equal("A1", Newtonsoft.Json.Linq.JObject.Parse(v2.Body)["code"].ToString());
            Assert.Equal(new[] { "x1", "x2" }, f.Db.Rows("select no from t_apiresult where src='v2-8' order by id").AsEnumerable().Select(r => r["no"].ToString()));
            Assert.Equal("T-1", f.Db.Db().ExecuteScalar("select dynamicToken from p_systemEventApiTab where url like '%/token'"));
            var log = f.Db.Rows("select succeed, returnCode, dataIndex from p_systemEventApiLogTab where eventId=" + f.V2Id).Rows[0];
            // dataIndex 0 is the first row of the dataSource result.
            Assert.Equal("True/0/0", log["succeed"] + "/" + log["returnCode"] + "/" + log["dataIndex"]);

            // 条件 '{code}'='A1' 不成立时不发送
            f.Site.Save("12", "9", "B2");
            // Still one /v2 request after a 1.5 s wait for two: record 9 with code B2 failed the
            // condition.
            Assert.Single(f.Api.Wait("/v2", 2, 1500));
        }

        [Fact]
        public void AuditApisFireOnAPassNotOnARejection()
        {
            // Record 5 is rejected and record 6 passes; both APIs must then hold only the request
            // for id 6.
            f.Site.Audit("14", "5", "R");
            f.Site.Audit("14", "6", "F");
            foreach (var path in new[] { "/a1", "/a2" })
            {
                // The first wait lets the pass arrive; the second, short one confirms no request
                // for the rejection follows.
                f.Api.Wait(path, 1, 20000);
                Assert.Contains("id=6", Assert.Single(f.Api.Wait(path, 2, 1500)).Query);
            }
        }

        [Fact]
        public void LoopApisFireOnTheirDelay()
        {
            // 第三次请求到达时, 前两次的日志已写 (日志在收到返回之后才写)
            Assert.True(f.Api.Wait("/loop1", 3, 30000).Count >= 3);
            Assert.True(f.Api.Wait("/loop2", 3, 30000).Count >= 3);
            Assert.True(Convert.ToInt32(f.Db.Db().ExecuteScalar("select count(*) from p_systemEventApiLogTab where url like '%/loop2%'")) >= 2);
            Assert.True(Convert.ToInt32(f.Db.Db().ExecuteScalar("select count(*) from p_systemEventApiLogTab where action = '循环推送'")) >= 2);
        }
    }

    /// <summary>删除事件: 经 ERP 网站删除模块记录, v1 的删除后接口只在记录删掉时推送</summary>
    [Collection("Erp")]
    public class DataApiDeleteEventTests
    {
        private readonly ErpSite site;

        /// <summary>
        /// ErpSite is shared through the Erp collection, so configuration rows added here must be
        /// removed afterwards.
        /// </summary>
        public DataApiDeleteEventTests(ErpSite site)
        {
            this.site = site;
        }

        [Fact]
        public void DeleteApiFiresOnlyWhenTheRecordIsDeleted()
        {
            using (var api = new ApiEndpoint())
            {
                var token = Uri.EscapeDataString(site.SignIn());
                Func<string, Hashtable> erp = q => site.Send("/Api/ModuleAjaxApi.ashx", q + "&ModuleId=BM01&token=" + token);
                // The new record's id comes back in the other field of the response.
                Func<string, string> add = code => (string)erp("method=AddOrUpd&isadd=1&datas=" + Uri.EscapeDataString("{\"custcode\":\"" + code + "\",\"custname\":\"删除事件\"}"))["other"];
                // Configures a delete event for module BM01 whose URL carries the record id.
                site.Exec($"insert into p_systemEventApiTab (url,dllcoid,reqDataType,resDataType,method,actionType,eType,eTypeCode,ver,isSucceedCond,disableTag) values ('http://127.0.0.1:{api.Port}/del?id={{idvalue}}','BM01',1,1,1,0,'AfterModuleDataDelete',3,1,'0',1)");
                try
                {
                    var kept = add("T2001");
                    // Submitting the record for audit makes the next Delete fail with the message
                    // asserted below.
                    erp("method=BaseApply&idValue=" + kept);
                    Assert.Equal("数据已提交审核，不能删除", erp("method=Delete&ids=" + kept)["msg"]);
                    site.Exec("delete bas_customer where id=" + kept);//其他测试列出全部客户
                    var gone = add("T2002");
                    Assert.True((bool)erp("method=Delete&ids=" + gone)["success"]);
                    api.Wait("/del", 1, 20000);
                    // Only the deleted record's id reaches /del, so the refused delete pushed
                    // nothing.
                    Assert.Equal("?id=" + gone, Assert.Single(api.Wait("/del", 2, 1500)).Query);
                }
                finally
                {
                    // Runs even when an assert fails, so the delete API doesn't fire in other Erp
                    // tests.
                    site.Exec("delete p_systemEventApiTab where eType='AfterModuleDataDelete'");
                }
            }
        }
    }
}
