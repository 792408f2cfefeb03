/*
 * Gives the logged-in user their instant messaging login details and message history, both built
 * by JMessageIM and keyed by the current user's id.
 */
using Talsanix.Web.Core.BLL.IM;
using Newtonsoft.Json.Linq;

namespace Talsanix.Web.Core.Api
{
    /// <summary>
    /// IM即时通讯
    /// </summary>
    public class IMApi : BaseHandler
    {
        /// <summary>
        /// 获取IM登录信息
        /// </summary>
        public void GetIMInfo()
        {
            response.data = new JMessageIM().GetWebIMInfo(user.UserId);
            response.success = true;
        }

        /// <summary>
        /// 获取历史消息
        /// </summary>
        public void GetHisMessage()
        {
            var userCode = user.UserId.ToString();
            // begin, end and cursor default to empty strings when absent and are passed on as
            // given to select the history range.
            var begin = bImpl.Request("begin", "");
            var end = bImpl.Request("end", "");
            var cursor = bImpl.Request("cursor", "");
            // This replaces the whole response object with the one GetHisMessage builds, so
            // success has to be set after it.
            response = new JMessageIM().GetHisMessage(userCode, begin, end, cursor);
            response.success = true;
        }
    }
}
