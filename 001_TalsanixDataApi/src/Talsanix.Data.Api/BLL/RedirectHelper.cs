/*
 * Builds a sign-in redirect address for the "sbsh" database name and returns an empty string for
 * any other name or any failure. Redirect reads settings from the first row of p_systemtab and the
 * zzz_systemNotification row whose id equals data. It signs a company id, mobile number and
 * millisecond timestamp with the stored key, then appends that signature and the target page to
 * the configured login address. RedirectHelperApi does the work and implements the private
 * DataInterface contract.
 */
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Util;
using System;

namespace Talsanix.Data.Api.BLL
{
    public class RedirectHelper
    {
        public class RedirectHelperApi : BaseImpl, DataInterface
        {
            public string Redirect(string databaseName, string data)
            {
                // Stays empty unless both queries return rows; the catch below swallows every
                // exception, so callers get "" on failure rather than an error.
                string url = "";
                try
                {
                    switch (databaseName)
                    {
                        case "sbsh":
                            var table = dbOperator.ExecuteDataTable($"select * from p_systemtab", true);
                            // Single quotes in data are doubled so the id stays inside one SQL
                            // string literal; a null data gives id = ''.
                            var newTable = dbOperator.ExecuteDataTable($"select * from zzz_systemNotification where id = '{data?.Replace("'", "''")}'", true);
                            var row2 = (newTable != null && newTable.Rows.Count > 0) ? newTable.Rows[0] : null;
                            if (table != null && table.Rows.Count > 0 && row2 != null)
                            {
                                var row = (table.Rows[0]);
                                // Each column is read only if present, so a missing column or
                                // DBNull yields "" instead of throwing.
                                string id = row.Table.Columns.Contains("iPersonnelCustomerId") ? (row["iPersonnelCustomerId"]?.ToString() ?? "") : "";
                                string key = row.Table.Columns.Contains("iPersonnelPrivateKey") ? (row["iPersonnelPrivateKey"]?.ToString() ?? "") : "";
                                string allowInfo = row.Table.Columns.Contains("iPersonnelAllowInformation") ? (row["iPersonnelAllowInformation"]?.ToString() ?? "") : "";
                                string item = "";
                                // When WindowsDirver is true the url column is used as the
                                // redirect target, otherwise h5url.
                                if (WindowsDirver)
                                {
                                    item = row2.Table.Columns.Contains("url") ? (row2["url"]?.ToString() ?? "") : "";
                                }
                                else
                                {
                                    item = row2.Table.Columns.Contains("h5url") ? (row2["h5url"]?.ToString() ?? "") : "";
                                }
                                string tel = row2.Table.Columns.Contains("mobileNo") ? (row2["mobileNo"]?.ToString() ?? "") : "";
                                // Milliseconds since 1970-01-01 UTC, for example 1.5 seconds past
                                // that instant gives 1500.
                                var ts = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1);
                                var timestamp = (long)ts.TotalMilliseconds;
                                var str = $"company_id={id}&mobile_no={tel}&timestamp={timestamp}";
                                // The signed text must keep exactly this key order and format,
                                // since the signature is computed over the whole string.
                                var signature = EncryptByPrivateKey.RSAEncode(str, key);
                                url = $"{WebConfigUtil.Get("Ihr360LoginUrl", "https://www.ihr360.com/gateway/login/free")}?loginfree_licence={allowInfo}&signature={signature}&redirect_url={item}&from_app=";
                            }
                            break;
                    }
                }
                catch (Exception)
                {

                }
                return url;
            }
        }

        private interface DataInterface
        {
            string Redirect(string databaseName, string data);
        }
    }
}
