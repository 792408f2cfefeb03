/*
 * Declares push entry points for base records and bills. Each takes a key, a step code, a menu id
 * and a Func<bool> supplied by the caller.
 */
using Talsanix.Data.ADO.Abstract;
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using System;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    /// <summary>
    /// 推送
    /// </summary>
    public interface IPush
    {
        /// <summary>
        /// exec is a caller-supplied callback returning bool.
        /// </summary>
        void BasePush(String i_parmaryvalue, String i_stepcode, String i_menuid, Func<bool> exec);
        void BillPush(String i_billid, String i_stepcode, String i_menuid, Func<bool> exec);
    }
}
