/*
 * Loads the UEditor config.json once and serves typed reads from it.
 */
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Talsanix.Web.Core.BLL.Impl.UEditor
{
    /// <summary>
    /// UEditor 后台配置: 与接口同目录的 config.json (前台 action=config 取得的也是它)
    /// </summary>
    public static class Config
    {
        private static JObject _items;

        public static JObject Items
        {
            get
            {
                // Parsed on first access and kept for the application's lifetime; later edits to
                // the file are not picked up. MapPath resolves "config.json" against the current
                // request's path, so the file must sit beside the handler that serves UEditor.
                if (_items == null)
                {
                    var path = HttpContext.Current.Server.MapPath("config.json");
                    _items = JObject.Parse(System.IO.File.ReadAllText(path));
                }
                return _items;
            }
        }

        public static string GetString(string key)
        {
            return (string)Items[key];
        }

        public static int GetInt(string key)
        {
            return (int)Items[key];
        }

        public static string[] GetStringList(string key)
        {
            // The key must hold a JSON array.
            return Items[key].Select(x => (string)x).ToArray();
        }
    }
}
