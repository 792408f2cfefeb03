/*
 * Answers the UEditor "config" action with the whole parsed config.json.
 */
using System.Web;

namespace Talsanix.Web.Core.BLL.Impl.UEditor
{
    /// <summary>
    /// action=config: 把后台配置交给前台
    /// </summary>
    public class ConfigHandler : Handler
    {
        public ConfigHandler(HttpContext context) : base(context)
        {
        }

        public override void Process()
        {
            WriteJson(Config.Items);
        }
    }
}
