/*
 * Keeps the SQL Server tables behind the event API settings up to date: p_systemEventApiTab plus
 * its parameter, action, log and error-log tables. CheckUpdate asks the base CheckUpdateVersion
 * whether the "SysApiVersion" entry needs work. It then runs the private schema steps whose
 * dataVer gate matches, oldest first, and records _version with SaveUpdateVersion. Each step
 * builds one T-SQL batch in a StringBuilder and sends it in a single dbOperator.ExecuteNonQuery
 * call. Every create or alter is wrapped in an existence check, so replaying a step leaves
 * existing tables and columns untouched.
 */
using Talsanix.WebErp.Core.BLL.Impl.ADO;
using Talsanix.WebErp.Core.BLL.Interface;
using System.Text;

namespace Talsanix.Data.Api.BLL
{
    /// <summary>
    /// The base is named by its full namespace because this class has the same short name
    /// UpdateImpl.
    /// </summary>
    public class UpdateImpl : Talsanix.WebErp.Core.BLL.Impl.ADO.UpdateImpl, IUpdate
    {
        /// <summary>
        /// Passed to both CheckUpdateVersion and SaveUpdateVersion under the "SysApiVersion" key,
        /// so a new schema step needs this value raised and a matching dataVer gate in CheckUpdate.
        /// </summary>
        private string _version = "1.0.0.5";
        /// <summary>
        /// Creates the API, parameter and log tables if absent; the later steps alter these tables,
        /// so this must run before them.
        /// </summary>
        private void UpdateApiTab()
        {
            StringBuilder str = new StringBuilder();
            // The table text sits inside exec('...'), so it must contain no single quote, and as
            // an AppendFormat template any literal brace would have to be doubled.
            str.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  exec('create table {0}(
	                                        id int not null identity primary key,
	                                        title varchar(200),--接口名字
	                                        desp varchar(8000),--接口简介
	                                        url varchar(1000),--接口地址
	                                        dllcoid varchar(100),--模块编号
	                                        contextMenuId int ,--右键菜单id,匹配右键时使用
	                                        reqDataType int not null default 0,--接口类型 0：text 1:json 2:xml
	                                        resDataType int not null default 0,--接收数据类型 0：text 1:json 2:xml
	                                        method int not null default 0,--数据提交方式 0：get 1:post
	                                        datasource varchar(8000),
	                                        actionType int,--执行方式 0：按事件执行 1：循环执行
	                                        actionDelay int,--当actionType=1时的执行间隔，单位秒
	                                        eType varchar(1000),--当actionType=0时，选择的事件类型，如保存前，保存后，审核前，审核后等，多选，多个事件以逗号隔开
	                                        eTypeCode int,--操作类型 如修改，保存，审批，转发，参照 Talsanix.WebErp.Core.Entities.Enums.ActionType
                                            beforeAction varchar(8000),--执行前执行sql或存储过程，
                                            finshAction varchar(8000),--完成后执行sql或存储过程，
	                                        finshDataPm varchar(100),--完成后执行完成sql时的数据源字段，对应pmstab表中pmtype=1时的value值，如果value是数组，那么循环执行sql,且其他pm取数组中对应值
	                                        finshDataType int,--完成执行数据类型，0：普通，1：array 如果返回节点数据类型为array，那么就是arry  array会循环执行action
                                            orderValue int, --相同事件执行顺序 asc
                                            ver int,--接口版本;1,2,默认1;2为最新版，20240710以前的请用版本1
                                            successValue varchar(100),
                                            errorValue varchar(100),
	                                        taskValue int --循环执行时的进程id 
                                        )
                                  ');
                        ", "p_systemEventApiTab");

            // The parameter table links back to the API table only through apiId; no foreign key
            // is declared.
            str.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  exec('create table {0}(
	                                    id int not null identity primary key,
	                                    apiId int not null,--关联接口的id
	                                    title varchar(200),--接口名字
	                                    desp varchar(8000),--接口简介
	                                    pmType int,--参数类型  0：写入 1：接收
	                                    name varchar(100),--接口参数名称
	                                    value varchar(8000)
                                        )
                                  ');
                        ", "P_systemEventApiPmsTab");

            // The log id is bigint, while the error-log table's logId column that refers to it is
            // int.
            str.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                   exec('create table {0}(
	                                    id bigint not null identity primary key,
	                                    url varchar(1000),--接口url
	                                    data varchar(max),--接口发送数据
	                                    succeed varchar(100),--是否成功
                                        msg varchar(1000),--提示信息
	                                    sendDate datetime,--发送时间
                                        datasourceRow varchar(max),--来源行数据
                                        pmsHashData varchar(max),--其他额外参数
                                        returnCode varchar(100),--返回的指示成功节点的值
                                        returnMsg varchar(max),--返回结果
                                        eventId int,--接口id
                                        dataIndex int,--行数据索引
                                        action varchar(100),--接口类型，可省略
                                        isRepeater varchar(100),--是否转发
                                        pushState varchar(100)--推送状态
                                    )
                                  ');
                         ", "p_systemEventApiLogTab");
            // All three guarded creates go to the database as one batch.
            dbOperator.ExecuteNonQuery(str.ToString(), true);
        }

        /// <summary>
        /// Adds later columns to the API and log tables and creates the error-log table. On a
        /// database just built by UpdateApiTab, every column checked here already exists except
        /// disableTag, so only disableTag and the error-log table are added.
        /// </summary>
        private void UpdateLogTab()
        {
            StringBuilder str = new StringBuilder();
            // col_length returns null when the column is missing, which triggers the alter; the
            // exec defers compiling the alter until that guard has passed.
            str.Append(string.Format(@"if col_length('{0}', 'ver') is null 
	                                      exec('alter table {0} add ver int;')", "p_systemEventApiTab"));
            str.Append(string.Format(@"if col_length('{0}', 'disableTag') is null 
	                                      exec('alter table {0} add disableTag int;')", "p_systemEventApiTab"));
            str.Append(string.Format(@"if col_length('{0}', 'eTypeCode') is null 
	                                      exec('alter table {0} add eTypeCode int;')", "p_systemEventApiTab"));
            str.Append(string.Format(@"if col_length('{0}', 'datasourceRow') is null 
	                                      exec('alter table {0} add datasourceRow varchar(max);')", "p_systemEventApiLogTab"));
            str.Append(string.Format(@"if col_length('{0}', 'pmsHashData') is null 
	                                      exec('alter table {0} add pmsHashData varchar(max);')", "p_systemEventApiLogTab"));
            str.Append(string.Format(@"if col_length('{0}', 'returnCode') is null 
	                                      exec('alter table {0} add returnCode varchar(100);')", "p_systemEventApiLogTab"));
            str.Append(string.Format(@"if col_length('{0}', 'returnMsg') is null 
	                                      exec('alter table {0} add returnMsg varchar(max);')", "p_systemEventApiLogTab"));
            str.Append(string.Format(@"if col_length('{0}', 'eventId') is null 
	                                      exec('alter table {0} add eventId int;')", "p_systemEventApiLogTab"));
            str.Append(string.Format(@"if col_length('{0}', 'action') is null 
	                                      exec('alter table {0} add action varchar(100);')", "p_systemEventApiLogTab"));
            str.Append(string.Format(@"if col_length('{0}', 'isRepeater') is null 
	                                      exec('alter table {0} add isRepeater varchar(100);')", "p_systemEventApiLogTab"));
            str.Append(string.Format(@"if col_length('{0}', 'pushState') is null 
	                                      exec('alter table {0} add pushState varchar(100);')", "p_systemEventApiLogTab"));
            str.Append(string.Format(@"if col_length('{0}', 'dataIndex') is null 
	                                      exec('alter table {0} add dataIndex int;')", "p_systemEventApiLogTab"));
            // Uses the same existence guard as UpdateApiTab, so an error-log table that already
            // exists is left as it is.
            str.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                   exec('create table {0}(
	                                    id int not null identity primary key,
	                                    logId int,--p_systemEventApiLogTab.id
	                                    errorType varchar(200),
	                                    repushErrorMsg varchar(200),
	                                    repushMsg varchar(1000),
                                        repushSucceed varchar(200),
	                                    errorMessage varchar(1000),
                                        sendDate datetime,
                                        repushTag int
                                    )
                                  ');
                         ", "p_systemEventApiErrorLogTab");
            // The column adds and the table create run together as one batch.
            dbOperator.ExecuteNonQuery(str.ToString(), true);
        }

        /// <summary>
        /// Adds the condition column to the API table if it is missing.
        /// </summary>
        private void UpdateLogTab_20250814()
        {
            StringBuilder str = new StringBuilder();
            str.Append(string.Format(@"if col_length('{0}', 'condition') is null 
	                                      exec('alter table {0} add condition varchar(8000);')", "p_systemEventApiTab"));
            dbOperator.ExecuteNonQuery(str.ToString(), true);
        }

        /// <summary>
        /// Creates the action table, whose atype and dataPm/dataType/dataOrder columns split
        /// actions into before-request and after-request ones.
        /// </summary>
        private void UpdateActionTab()
        {
            StringBuilder str = new StringBuilder();
            str.AppendFormat(@"if not exists (select 1 from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  exec('create table {0}(
	                                    id int primary key identity,
	                                    apiId int,
	                                    atype int,--0：请求前执行，1：请求后执行
	                                    action varchar(max),--操作，
	                                    dataPm varchar(100),--请求后执行数据节点名
	                                    dataType int,--请求后执行数据的类型0：普通，1：数组
	                                    dataOrder int,--请求后执行数据排序：0：正，1：倒
	                                    orderValue int,--操作排序
	                                    disable int--禁用
                                    );
                                  ');
                        ", "p_systemEventApiActionTab");
            // A single guarded create, so running it again does nothing.
            dbOperator.ExecuteNonQuery(str.ToString(), true);
        }

        /// <summary>
        /// ApiModel/ApiPmModel 读取而建表时没有的字段
        /// </summary>
        private void UpdateApiTab_1005()
        {
            StringBuilder str = new StringBuilder();
            // Each entry must be "name type" with one space after the name: 15 API-table columns
            // here and 9 parameter-table columns below.
            string[] apiCols = { "repeaterUrl varchar(1000)", "finshDataOrder int", "ContentType varchar(200)", "isSucceedCond varchar(100)", "isTokenErrorCond varchar(100)",
                "isDisableWriteLog int", "isSourceNullNotSend int", "allowShowMsg int", "customMsg varchar(8000)", "isFailedRepush varchar(10)", "pmsType int",
                "tokenApiId int", "isTokenReuse int", "tokenType int", "dynamicToken varchar(8000)" };
            string[] pmsCols = { "valueType int", "valueDataType int", "unionPmsId int", "orderId int", "valueEncryptType int", "encryptKey varchar(8000)",
                "pmsDataSource varchar(8000)", "allowNull int", "compareTabName varchar(200)" };
            // For "repeaterUrl varchar(1000)", Split(' ')[0] gives repeaterUrl for the col_length
            // check and the whole entry follows "add".
            foreach (var col in apiCols)
            {
                str.Append(string.Format(@"if col_length('{0}', '{1}') is null 
	                                      exec('alter table {0} add {2};')", "p_systemEventApiTab", col.Split(' ')[0], col));
            }
            // The parameter table name keeps the capital P used when UpdateApiTab created it.
            foreach (var col in pmsCols)
            {
                str.Append(string.Format(@"if col_length('{0}', '{1}') is null 
	                                      exec('alter table {0} add {2};')", "P_systemEventApiPmsTab", col.Split(' ')[0], col));
            }
            // All 24 guarded column adds are sent as one batch.
            dbOperator.ExecuteNonQuery(str.ToString(), true);
        }

        #region -- 检查更新 --
        /// <summary>
        /// 检查更新
        /// </summary>
        public override bool CheckUpdate()
        {
            // Returns false without touching the schema when CheckUpdateVersion reports no update
            // is needed.
            if (CheckUpdateVersion(_version, "SysApiVersion"))
            {
                // The gates are separate ifs using <=, so an older database runs every later step
                // in order. For example, dataVer 1002 skips the table creates and runs the
                // remaining four steps.
                if (dataVer <= 1001) UpdateApiTab();
                if (dataVer <= 1002) UpdateLogTab();
                if (dataVer <= 1003) UpdateActionTab();
                if (dataVer <= 1004) UpdateLogTab_20250814();
                if (dataVer <= 1005) UpdateApiTab_1005();
                // The new version is saved only after all due steps have finished; an exception in
                // any step stops it from being saved.
                SaveUpdateVersion(_version, "SysApiVersion");
                return true;
            }
            return false;
        }
        #endregion
    }
}
