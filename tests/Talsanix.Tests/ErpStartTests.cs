/*
 * Integration tests on the shared ErpSite. The first request runs application start, which is
 * expected to upgrade the database to the checked version and create a procedure; a second upgrade
 * check run inside the site's domain must find nothing to do. The sign-in test checks the
 * wrong-password message, refusal without a token, a login reply without password or connection
 * fields, and that the token opens protected actions and logout.
 */
using System;
using System.Collections;
using Talsanix.WebErp.Core.BLL.Impl.ADO;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>启动时的数据库升级, 登录</summary>
    [Collection("Erp")]
    public class ErpStartTests
    {
        private readonly ErpSite site;

        public ErpStartTests(ErpSite site)
        {
            // xUnit injects the shared collection instance.
            this.site = site;
        }

        [Fact]
        public void ApplicationStartUpgradesTheDatabaseAndAgainIsANoop()
        {
            // The reply to the unknown method is not checked.
            site.Send("/Api/ModuleAjaxApi.ashx", "method=nosuch");//第一个请求触发 Application_Start
            Assert.Equal("1.1.4.8", site.Exec("select WebVersion from p_SystemTab"));
            Assert.Equal(1, site.Exec("select count(1) from sysobjects where name = 'P_BI2_Screen'"));
            Assert.Equal("False", site.InSite(typeof(ErpInSite), "CheckUpdate"));//再次启动: 已是最新版本, 无需升级
            Assert.Equal("1.1.4.8", site.Exec("select WebVersion from p_SystemTab"));
        }

        [Fact]
        public void SignInGivesATokenThatLoginCheckedActionsAccept()
        {
            var wrong = site.Send("/Api/ModuleAjaxApi.ashx", "method=Login&LoginAccount=zhangsan&Pwd=bad");
            Assert.False((bool)wrong["success"]);
            Assert.Equal("用户名或密码错误", wrong["msg"]);
            // Without a token, actions that require login answer with this message.
            Assert.Equal("没有访问权限", site.Send("/Api/ModuleAjaxApi.ashx", "method=GetRoles")["msg"]);
            Assert.Equal("没有访问权限", site.Send("/Api/ModuleAjaxApi.ashx", "method=GetModuleData&ModuleId=BM01")["msg"]);

            var login = (Hashtable)site.Send("/Api/ModuleAjaxApi.ashx", "method=Login&LoginAccount=zhangsan&Pwd=123456")["data"];
            Assert.Equal("zhangsan", login["UserName"]);
            Assert.False(login.ContainsKey("InPwd") || login.ContainsKey("Pwd") || login.ContainsKey("ConnectionString"));//密码与连接串只留在服务器
            var token = (string)login["Token"];
            var roles = site.Send("/Api/ModuleAjaxApi.ashx", "method=GetRoles&token=" + token);
            Assert.True((bool)roles["success"]);
            Assert.Equal(true, site.Send("/Api/ModuleAjaxApi.ashx", "method=LoginOut&token=" + token)["success"]);
        }
    }

    /// <summary>在网站的应用域里执行</summary>
    public static class ErpInSite
    {
        /// <summary>
        /// Run through ErpSite.InSite, so UpdateImpl reads the site's own configuration; the bool
        /// comes back as "True" or "False".
        /// </summary>
        public static string CheckUpdate()
        {
            return new UpdateImpl().CheckUpdate().ToString();
        }
    }
}
