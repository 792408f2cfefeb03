/*
 * Declares SMS operations. It covers sending a phone code gated by an image code and key, sending
 * free text with an out result message, reading current code data and last send time, and
 * verifying a code.
 */
using System;
using System.Data;
using System.Data.Common;
using Talsanix.WebErp.Core.Entities;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.BLL.Interface;
namespace Talsanix.WebErp.Core.BLL.Interface
{
    public interface ISMS
    {
        BaseResponse SendPhoneCode(string phone, string vcode, String imgcode, String codekey);
        /// <summary>
        /// Returns success as a bool and the message through resultMsg.
        /// </summary>
        bool SendSMS(String phone, String msg, out String resultMsg);
        DataTable GetCurrentValidCodeInfo(string phone);
        DateTime GetLastCodeSendTime(string phone);

        /// <summary>
        /// use defaults to true.
        /// </summary>
        bool VerfyCode(string phone, string code, bool use = true);
    }
}
