/*
 * Unit tests, run without a database or web host, for the rule helpers that module actions use:
 * filling SQL parameters from a row, a parent row and the login user; finding parameters;
 * evaluating conditions and converting SQL operators to script; building row styles from a colour
 * rule row; and reading permission strings and converting menu names. Each test builds its inputs
 * inline and compares them with exact expected strings, so any change in quoting, ordering or
 * spacing shows up here.
 */
using System.Collections;
using System.Data;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Util;
using Xunit;

namespace Talsanix.Tests
{
    /// <summary>各组动作所依赖的规则 (参数替换, 条件求值, 行样式, 菜单与权限)</summary>
    public class ErpModuleRuleTests
    {
        /// <summary>
        /// Login user shared by every helper call that takes one; its UserName is the value the
        /// {loginname} placeholder is expected to become.
        /// </summary>
        private static readonly LoginUserInfo User = new LoginUserInfo { UserId = "2", UserName = "zhangsan" };

        [Fact]
        public void ReqSqlPmsQuotesTextLeavesNumbersAndFillsParentAndLoginParams()
        {
            var row = new Hashtable { { "name", "华东" }, { "id", 5 } };
            // Trace: {name} holds text, so bare it becomes '华东', and inside quotes it stays singly
            // quoted; {id} holds the number 5 and stays unquoted; {parent.id} is read from the
            // second table and gives 9.
            var sql = PublicUtil.ReqSqlPms(row, new Hashtable { { "id", 9 } },
                "select * from t where name={name} and code='{name}' and id={id} and pid={parent.id} and op='{loginname}'", PmType.Sql, User);
            Assert.Equal("select * from t where name='华东' and code='华东' and id=5 and pid=9 and op='zhangsan'", sql);
            Assert.Equal("select 1", PublicUtil.ReqSqlPms(row, null, "select 1", PmType.Sql, User));//没有参数时原样
            // A single quote inside the value is expected to be doubled, so the literal stays one
            // SQL string.
            Assert.Equal("select * from t where code='O''Brien'", PublicUtil.ReqSqlPms(new Hashtable { { "name", "O'Brien" } }, null, "select * from t where code='{name}'", PmType.Sql, User));
        }

        [Fact]
        public void PmAnalyzerFindsEachParameterOnce()
        {
            // x appears twice but is expected once, in first-seen order, and {1} is not reported
            // as a parameter.
            var pms = new PmAnalyzer(User, "select * from t where a='{x}' and b={parent.y} and c={x} and d={1}").Pms;
            Assert.Equal(new[] { "x", "parent.y" }, pms.ToArray());
        }

        [Fact]
        public void EvalCondRefusesUnsafeExpressionsAndSqlToCodeConverts()
        {
            Assert.Equal(true, PublicUtil.EvalCond(""));//没有条件即成立
            // An expression that creates an ActiveX object is expected to give false rather than
            // be run.
            Assert.Equal(false, PublicUtil.EvalCond("new ActiveXObject('WScript.Shell')"));
            // Trace: = becomes ==, <> becomes !=, and/or become &&/||, and >= is left as it is.
            Assert.Equal("{a}=='x' && {b}!=1 || {c}>=2", "{a}='x' and {b}<>1 or {c}>=2".SqlToCode());
        }

        [Fact]
        public void ModuleColorBuildsRowStyleAndLineThroughWinsOverUnderline()
        {
            var t = new DataTable();
            foreach (var c in new[] { "Cond", "FontColor", "BackColor", "Bold", "fontsize", "DeleteLine", "UnderLine" }) t.Columns.Add(c);
            // Cells follow the column order. BackColor is empty and both DeleteLine and UnderLine
            // are set, so the expected style has no background key and only line-through.
            var r = t.Rows.Add("{x}>1", "red", "", "1", "12", "1", "1");
            var styles = new ModuleColor(r).ToSArray();
            Assert.Equal("{color:'red','font-weight':600,'font-size':'12px','text-decoration':'line-through'}", ModuleColor.ToStyleStr(styles));
            // An empty style list gives null, not an empty pair of braces.
            Assert.Null(ModuleColor.ToStyleStr(new ArrayList()));
        }

        [Fact]
        public void CheckPurviewReadsOperateAndReadRights()
        {
            // These expectations read the part after the bar as full rights and the part before it
            // as read rights: 3 is only after it and gives AllPurview, 2 is only before it and
            // gives ReadPurview, and 4 is in neither and gives an empty string.
            Assert.Equal("AllPurview", PublicUtil.CheckPurview(User, "1,2|,3", "3"));
            Assert.Equal("ReadPurview", PublicUtil.CheckPurview(User, "1,2|,3", "2"));
            Assert.Equal("", PublicUtil.CheckPurview(User, "1,2|,3", "4"));
            // A user with this name gets AllPurview even with an empty rights string.
            Assert.Equal("AllPurview", PublicUtil.CheckPurview(new LoginUserInfo { UserName = "管理员" }, "", "4"));
            bool isUrl;
            Assert.Equal("plugins.pubbrower.index", SystemMenu.ConvertToModuleName("Talsanix.PubBrower.dll", 0, out isUrl));
        }
    }
}
