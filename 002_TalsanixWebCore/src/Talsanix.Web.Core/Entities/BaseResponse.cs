/*
 * Result object that handlers fill and serialize to JSON; success and msg are the fields every
 * caller sets.
 */
using System;

namespace Talsanix.Web.Core.Entities
{
    /// <summary>
    /// 接口统一返回对象 (以JSON写回前台)
    /// </summary>
    [Serializable]
    public class BaseResponse
    {
        public BaseResponse()
        {
        }

        /// <summary>
        /// Fields not set here keep their defaults: null for objects and 0 for tot.
        /// </summary>
        public BaseResponse(bool success, string msg)
        {
            this.success = success;
            this.msg = msg;
        }

        /// <summary>是否成功</summary>
        public bool success;
        /// <summary>提示信息</summary>
        public string msg;
        /// <summary>返回数据</summary>
        public object data;
        /// <summary>附加数据</summary>
        public object other;
        /// <summary>分页时的总行数</summary>
        public int tot;
        /// <summary>打印信息</summary>
        public object PrintInfo;
        /// <summary>附件/卡片分组信息</summary>
        public object attc;
    }
}
