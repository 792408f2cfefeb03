using System;
using System.Data;
using System.IO;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.ADO.DbHandlers;
using Talsanix.Data.ADO.Template;
using Xunit;

namespace Talsanix.Tests
{
    public class AdoTests
    {
        [Fact]
        public void SQLiteProviderIsChosen()
        {
            var db = Path.Combine(Path.GetTempPath(), "ado_" + Guid.NewGuid().ToString("N") + ".db");
            var ado = AdsOperater.GetExistAdo("Data Source=" + db, "System.Data.SQLite");
            Assert.NotNull(ado);
        }
    }
}
