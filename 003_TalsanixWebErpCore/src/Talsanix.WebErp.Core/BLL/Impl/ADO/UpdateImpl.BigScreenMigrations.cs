/*
 * Applies the BI2 schema migrations to the current account set's database through a connection
 * supplied by ttService. It first takes an exclusive SQL Server application lock, then runs the
 * catalog's scripts in order on one reused command.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using Talsanix.Data.ADO.Delegate;
using Talsanix.WebErp.Core.BI2.Database;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.BLL.ViewModel;
using Talsanix.WebErp.Core.Common;
using Talsanix.WebErp.Core.Common.Code;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    /// <summary>
    /// 业务实体处理类
    /// </summary>
    public partial class UpdateImpl : OptBaseImpl, IUpdate
    {
        /// <summary>
        /// BI2 数据库结构迁移
        /// </summary>
        public void ExecuteBigScreenSchemaMigrations()
        {
            ttService.Excute(new ExcuteDelegate((connection) =>
            {
                if (connection == null)
                {
                    throw new InvalidOperationException("BI2数据库升级失败：未能取得当前账套的数据库连接。");
                }

                using (var command = connection.CreateCommand())
                {
                    // Applies to the lock request and to every migration script, and exceeds the
                    // 60-second lock wait.
                    command.CommandTimeout = 120;

                    // Any negative result, such as a timeout, raises error 51000, so
                    // ExecuteNonQuery throws before any migration runs.
                    command.CommandText = @"
DECLARE @lockResult int;
EXEC @lockResult = sys.sp_getapplock
    @Resource=N'BI2.SchemaMigration',
    @LockMode=N'Exclusive',
    @LockOwner=N'Transaction',
    @LockTimeout=60000;
IF @lockResult < 0
    THROW 51000, N'BI2数据库升级锁获取失败。', 1;";
                    command.ExecuteNonQuery();

                    var migrations = BigScreenSchemaMigrationCatalog.Load();
                    foreach (var migration in migrations)
                    {
                        command.CommandText = migration.Sql;
                        command.ExecuteNonQuery();
                    }
                }

                return 1;
            }));
        }

    }
}
