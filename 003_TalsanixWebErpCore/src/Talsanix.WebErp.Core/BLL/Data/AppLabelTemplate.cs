/*
 * Reads and writes mobile label print templates in p_systemAppLabelPrintTab, where each row holds
 * a draft copy and a published copy of its name, order, print count and content, and it also looks
 * up older form print definitions from other tables. Saving raises draftVersion only when the
 * caller's expected version matches. Publishing copies the draft columns over the published ones
 * under the same check. Enabling and deleting depend on whether publishedVersion is above zero, so
 * a template goes save, then publish, then enable. A separate method rebuilds a user's desktop
 * item rows from the backend settings whenever any configured item is missing.
 */
using CSRedis;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Impl;
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Xml;

namespace Talsanix.WebErp.Core.BLL.Data
{
    public partial class DataImpl : OptBaseImpl
    {
        /// <summary>
        /// 取模板定义及内容
        /// </summary>
        public DataTable GetAppLabelTemplate(string moduleId, int templateId, bool published)
        {
            // The published columns are aliased to the draft names, so callers read printName,
            // orderId, printCount and content the same way whichever copy was asked for.
            var en = published ? "publishedContent" : "draftContent";
            var f = published ? "publishedName printName,publishedOrderId orderId,publishedPrintCount printCount" :
                "printName,orderId,printCount";
            var sql = "select id,tab,"+f+",visible,\r\n" +
                "                                  draftVersion,publishedVersion,publishedDraftVersion,\r\n" +
                "                                  " + en + " content,\r\n" +
                " modifyOperatorId,modifyOperatorName,modifyTime,\r\n" +
                " publishOperatorId,publishOperatorName,publishTime\r\n" +
                           " from p_systemAppLabelPrintTab\r\n" +
                           " where tab=@tab and id=@id";
            // Both tab and id must match, so an id that belongs to another module gives a table
            // with no rows.
            var rs = dbOperator.ExecuteDataTable(sql,
                    dbOperator.GetParameter("@tab",moduleId,DbType.String),
                    dbOperator.GetParameter("@id",templateId,DbType.Int32));
            return rs;
        }
        /// <summary>
        /// 保存手机标签草稿
        /// </summary>
        public DataTable SaveAppLabelTemplateDraft(string moduleId, int templateId,
                string printName, int orderId, int printCount,
                bool visible,string content, 
                int expectedDraftVersion,int operatorId,string operatorName)
        {
            // A zero or negative id means a new template; any positive id is treated as an update
            // of an existing row.
            if (templateId <= 0)
            {
                // The insert runs only when the caller expects version 0, so a client already
                // holding a version cannot create a second row; on that early return no row is
                // selected. The new row starts at draftVersion 1 and is read back through
                // scope_identity, which gives the id generated by this insert.
                var sql = "if @expectedVersion<>0 return;\r\n" +
                        "insert into p_systemAppLabelPrintTab\r\n" +
                        "(tab,printName,orderId,printCount,visible,draftContent,draftVersion,\r\n" +
                         "modifyOperatorId,modifyOperatorName,modifyTime)\r\n" +
                        "values\r\n" +
                        "(@tab,@printName,@orderId,@printCount,@visible,@content,1,\r\n" +
                         "@operatorId,@operatorName,getdate());\r\n" +
                        "select id,draftVersion,publishedVersion,publishedDraftVersion\r\n" +
                        "from p_systemAppLabelPrintTab where id=scope_identity();";
                return dbOperator.ExecuteDataTable(sql,
                    dbOperator.GetParameter("@tab", moduleId, DbType.String),
                    dbOperator.GetParameter("@id", templateId, DbType.Int32),
                    dbOperator.GetParameter("@printName", printName, DbType.String),
                    dbOperator.GetParameter("@orderId", orderId, DbType.Int32),
                    dbOperator.GetParameter("@printCount", printCount, DbType.Int32),
                    dbOperator.GetParameter("@visible", visible, DbType.Boolean),
                    dbOperator.GetParameter("@content", content, DbType.String),
                    
                    dbOperator.GetParameter("@expectedVersion", expectedDraftVersion, DbType.Int32),
                    dbOperator.GetParameter("@operatorId", operatorId, DbType.Int32),
                    dbOperator.GetParameter("@operatorName", operatorName, DbType.String));
            }
            else{
                // Optimistic check: the update matches only while draftVersion still equals the
                // caller's expected value, and then it adds one. For example, stored 3 and
                // expected 3 gives 4 and the row is returned; if another save already made it 4,
                // nothing matches and no row is selected. @@rowcount is copied right after the
                // update because any later statement resets it. Visible is not set here, so it
                // keeps its stored value.
                var sql = "update p_systemAppLabelPrintTab\r\n" +
                        "set printName=@printName,orderId=@orderId,printCount=@printCount,\r\n" +
                        "    draftContent=@content,draftVersion=draftVersion+1,\r\n" +
                        "    modifyOperatorId=@operatorId,modifyOperatorName=@operatorName,modifyTime=getdate()\r\n" +
                        "where tab=@tab and id=@id and draftVersion=@expectedVersion;\r\n" +
                        "declare @changed int; set @changed=@@rowcount;\r\n" +
                        "if @changed>0\r\n" +
                        "    select id,draftVersion,publishedVersion,publishedDraftVersion\r\n" +
                        "    from p_systemAppLabelPrintTab where tab=@tab and id=@id;";
                return dbOperator.ExecuteDataTable(sql,
                    dbOperator.GetParameter("@tab", moduleId, DbType.String),
                    dbOperator.GetParameter("@id", templateId, DbType.Int32),
                    dbOperator.GetParameter("@printName", printName, DbType.String),
                    dbOperator.GetParameter("@orderId", orderId, DbType.Int32),
                    dbOperator.GetParameter("@printCount", printCount, DbType.Int32),
                    dbOperator.GetParameter("@visible", visible, DbType.Boolean),
                    dbOperator.GetParameter("@content", content, DbType.String),
                    dbOperator.GetParameter("@expectedVersion", expectedDraftVersion, DbType.Int32),
                    dbOperator.GetParameter("@operatorId", operatorId, DbType.Int32),
                    dbOperator.GetParameter("@operatorName", operatorName, DbType.String));
            }
        }
        /// <summary>
        /// 发布草稿
        /// </summary>
        public DataTable PublishAppLabelTemplate(string moduleId, int templateId, 
                int expectedDraftVersion,int operatorId,string operatorName)
        {
            // In one transaction the draft columns are copied over the published ones,
            // publishedVersion goes up by one and publishedDraftVersion records which draft was
            // published, so a later draftVersion above it marks unpublished edits. The update
            // needs the expected draft version and a non-null draft; if nothing matched, the
            // transaction is rolled back and no row is returned. Any SQL error rolls back an open
            // transaction and is replaced by a severity-16 error carrying a fixed message.
            var sql =
                           "begin try\r\n" +
                               "begin transaction;\r\n" +
                               "update p_systemAppLabelPrintTab\r\n" +
                               "set publishedContent=draftContent,\r\n" +
                                   "publishedName=printName,\r\n" +
                                   "publishedOrderId=orderId,\r\n" +
                                   "publishedPrintCount=printCount,\r\n" +
                                   "publishedVersion=publishedVersion+1,\r\n" +
                                   "publishedDraftVersion=draftVersion,\r\n" +
                                   "publishOperatorId=@operatorId,\r\n" +
                                   "publishOperatorName=@operatorName,\r\n" +
                                   "publishTime=getdate()\r\n" +
                               "where tab=@tab and id=@id and draftVersion=@expectedVersion\r\n" +
                                 "and draftContent is not null;\r\n" +
                               "if @@rowcount=0\r\n" +
                               "begin\r\n" +
                                   "rollback transaction;\r\n" +
                                   "return;\r\n" +
                               "end;\r\n" +
                               "commit transaction;\r\n" +
                               "select id,draftVersion,publishedVersion,publishedDraftVersion,publishTime\r\n" +
                               "from p_systemAppLabelPrintTab where tab=@tab and id=@id;\r\n" +
                           "end try\r\n" +
                           "begin catch\r\n" +
                               "if @@trancount>0 rollback transaction;\r\n" +
                               "raiserror('手机标签模板发布失败',16,1);\r\n" +
                           "end catch";
            // The returned table has no rows when the version check or the non-null draft check
            // failed; a failure inside the script ends in the raised error instead.
            return dbOperator.ExecuteDataTable(sql,
                    dbOperator.GetParameter("@tab", moduleId, DbType.String),
                    dbOperator.GetParameter("@id", templateId, DbType.Int32),
                    dbOperator.GetParameter("@expectedVersion", expectedDraftVersion, DbType.Int32),
                    dbOperator.GetParameter("@operatorId", operatorId, DbType.Int32),
                    dbOperator.GetParameter("@operatorName", operatorName, DbType.String));
        }
        /// <summary>
        /// 启停用户模板
        /// </summary>
        public int SetAppLabelTemplateEnabled(string moduleId,int templateId,bool enabled)
        {
            // Disabling always matches the row, but enabling matches only a template published at
            // least once (publishedVersion above 0). The selected @@rowcount gives the number of
            // rows changed, which is 0 when the row is missing or was never published.
            var sql =
                           "update p_systemAppLabelPrintTab set visible=@visible\r\n" +
                           "where tab=@tab and id=@id\r\n" +
                           "  and (@visible=0 or publishedVersion>0);\r\n" +
                           "select @@rowcount;";
            // A null scalar becomes an empty string before it is converted.
            return StructUtil.ToInt32(dbOperator.ExecuteScalar(sql,
                    dbOperator.GetParameter("@tab", moduleId, DbType.String),
                    dbOperator.GetParameter("@id", templateId, DbType.Int32),
                    dbOperator.GetParameter("@visible",enabled, DbType.Boolean))?.ToString()??"");
        }
        /// <summary>
        /// 删除未发布的草稿
        /// </summary>
        public int DeleteAppLabelTemplateDraft(string moduleId,int templateId)
        {
            // Only templates that were never published (publishedVersion 0) can be removed; for a
            // published one the delete matches nothing and 0 is returned.
            var sql =
                           "delete from p_systemAppLabelPrintTab\r\n" +
                           "where tab=@tab and id=@id and publishedVersion=0;\r\n" +
                           "select @@rowcount;";
            return StructUtil.ToInt32(dbOperator.ExecuteScalar(sql,
                    dbOperator.GetParameter("@tab", moduleId, DbType.String),
                    dbOperator.GetParameter("@id", templateId, DbType.Int32))?.ToString()??"");
        }
        /// <summary>
        /// 取旧版自定义模板行（按打印，兼容）
        /// </summary>
        [RedisCache(new string[] { "tableName_p_SystemFormPrintTab" }, false, true, true)]
        public DataTable GetAppPrintRows(string moduleId)
        {
            // The inner select maps the module to its default print form key. With no config row,
            // the comparison is against null and returns no rows; more than one config row makes
            // SQL Server reject the subquery.
            var sql =
    @"select * from p_SystemFormPrintTab where formKey=(
      select defaultPrintFormKey from P_SystemFormDefaultConfigTab where formKey=@moduleId
    )";
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@moduleId", moduleId, DbType.String));
        }

        /// <summary>
        /// 取旧版的单据打印的XML内容
        /// </summary>
        /// <param name="menuid">菜单编码</param>
        /// <returns></returns>
        [RedisCache(false, true, true)]
        public DataTable GetOldAppSinglePrint(string menuid)
        {
            // Every row for the menu id is returned, not just the first one.
            return dbOperator.ExecuteDataTable("select Xml,PBName,ConfigFlag from P_SystemPrintXLSConfigTab where Menuid = @menuid", dbOperator.GetParameter("@menuid", menuid, DbType.String));
        }

        /// <summary>
        /// 获取新版单据打印XML
        /// </summary>
        /// <param name="formKey"></param>
        /// <returns></returns>
        [RedisCache(new string[] { "tableName_p_SystemFormPrintTab#formKey" }, false, true, true)]
        public DataTable GetAppSinglePrint(string formKey)
        {
            // Only rows flagged defaultFlag=1 are read; isnull turns a missing xml or multiple
            // into '' and 0, so readers need not handle DBNull.
            return dbOperator.ExecuteDataTable("select printName,isnull(xml,'') as xml,isnull(multiple,0) multiple from p_SystemFormPrintTab where defaultFlag=1 and formKey=@formKey", dbOperator.GetParameter("@formKey", formKey, DbType.String));
        } 


        [RedisCache(new string[] { "tableName_p_systemOldAppSinglePrintItemsTab#menuid" }, false, true, true)]
        public DataTable GetAppOldSinglePrintItems(string menuid)
        {
            // Each distinct active print task of the project appears once, sorted by printTask.
            return dbOperator.ExecuteDataTable("select distinct printTask from p_systemAppSingleLabelPrintTab where isActive=1 and printProject=@menuid order by printTask", dbOperator.GetParameter("@menuid", menuid, DbType.String));

        }

        [RedisCache(new string[] { "tableName_p_systemAppSingleLabelPrintTab#formkey" }, false, true, true)]
        public DataTable GetAppSinglePrintItems(string formkey)
        {
            // The join keeps only definitions that have an active label entry whose code equals
            // the form key. A form with no active entry returns nothing, and a form key matched by
            // several active entries repeats each definition once per entry.
            var sql = "SELECT p1.printName,p1.xml,p1.formKey FROM dbo.p_SystemFormPrintTab p1 inner join dbo.p_systemAppSingleLabelPrintTab p2 on p2.code=p1.formKey where p1.formKey=@formkey and p2.isActive=1 order by printOrder";
            return dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@formkey", formkey, DbType.String));
        }
        /// <summary>
        /// 指定用户的工作台初始化
        /// </summary>
        public void CheckAndFillBSDesktop(string userId)
        {
            var sql = @"SELECT 
                          [itemCode]
                          ,[itemWidth]
                          ,[itemHeight]
                      FROM [P_SystemOperFirstPageTab] where [operatorId]=@operatorId";
            // These are the items this operator already has, with their current sizes.
            var dt = dbOperator.ExecuteDataTable(sql, dbOperator.GetParameter("@operatorId", userId.ToInt32(), DbType.Int32));
            var sql2 = @"SELECT 
                        [itemCode]
                        ,[itemOrder]
                        ,[itemWidth]
                        ,[itemHeight]
                        ,[enableFlag]
                    FROM [P_SystemFirstPageSetTab] where enableType in (-1, 1)";
            // Backend items whose enableType is -1 or 1 form the reference set that the user's
            // rows are checked against.
            var dt2 = dbOperator.ExecuteDataTable(sql2, true);//查询后台设置数据
            // Only an item missing from the user's rows counts as a difference; extra user items,
            // or a changed order, width or height, leave the user's rows untouched.
            var isDiff = false;
            foreach (DataRow dr in dt2.Rows)
            {
                // A DBNull itemCode becomes an empty string through ToString.
                var itemCode = dr["itemCode"] != null ? dr["itemCode"].ToString() : string.Empty;
                // Single quotes are doubled so the DataTable.Select filter stays a valid literal;
                // for example, code a'b becomes 'a''b'.
                var de = dt.Select(string.Format("itemCode='{0}'", itemCode.Replace("'", "''")));//在操作员数据中查找该项
                if (de.Count() == 0)
                {
                    isDiff = true;
                    // One missing item is enough to force a full rebuild, so the scan stops there.
                    break;
                }
            }
            if (isDiff)
            {
                // All of the user's rows are deleted and every backend row is inserted again,
                // which replaces any layout the user had with the backend defaults.
                var sqlDe = @"delete from P_SystemOperFirstPageTab  where  operatorId=@operatorId";
                dbOperator.ExecuteNonQuery(sqlDe, dbOperator.GetParameter("@operatorId", userId.ToInt32(), DbType.Int32));
                foreach (DataRow dr in dt2.Rows)
                {
                    var itemCode = dr["itemCode"] != null ? dr["itemCode"].ToString() : string.Empty;
                    var sql3 = @"insert into P_SystemOperFirstPageTab (itemCode, itemOrder, itemWidth, itemHeight, enableFlag, operatorId) values (@itemCode, @itemOrder, @itemWidth, @itemHeight, @enableFlag, @operatorId)";
                    // The direct casts require itemOrder and enableFlag to hold non-null int
                    // values; width and height are stored as text.
                    var rtn = dbOperator.ExecuteNonQuery(sql3,
                        dbOperator.GetParameter("@itemCode", itemCode, DbType.String),
                        dbOperator.GetParameter("@itemOrder", (int)dr["itemOrder"], DbType.Int32),
                        dbOperator.GetParameter("@itemWidth", dr["itemWidth"] != null ? dr["itemWidth"].ToString() : string.Empty, DbType.String),
                        dbOperator.GetParameter("@itemHeight", dr["itemHeight"] != null ? dr["itemHeight"].ToString() : string.Empty, DbType.String),
                        dbOperator.GetParameter("@enableFlag", (int)dr["enableFlag"], DbType.Int32),
                        dbOperator.GetParameter("@operatorId", userId.ToInt32(), DbType.Int32)
                        );
                }
            }
        }
    }
}
