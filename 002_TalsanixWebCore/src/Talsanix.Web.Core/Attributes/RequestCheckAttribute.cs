/*
 * Declares per-handler request rules: login and signature checks, required request parameters,
 * logging flags and optional result caching. ValidParams first runs the signature verification
 * through IsValid, then checks the parameter list against the BaseImpl request. GetCacheVal either
 * calls the value factory directly or caches its result under a key derived from the handler, the
 * user and every request value.
 */
using Talsanix.Web.Core.Api;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.BLL.Impl.ADO;
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.safety;
using System;
using System.Data.Common;

namespace Talsanix.Web.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
    public class RequestCheckAttribute : Attribute
    {
        private IVerify _verifyimpl;
        private BaseImpl _bImpl;
        private IVerify verifyimpl
        {
            get
            {
                return _verifyimpl ?? (_verifyimpl = new VerifyImpl());
            }
        }
        /// <summary>
        /// Lazily creates a BaseImpl if none is assigned. Callers can set one so that request and
        /// user lookups use their own context.
        /// </summary>
        public BaseImpl bImpl
        {
            get
            {
                return _bImpl ?? (_bImpl = new BaseImpl());
            }

            set
            {
                _bImpl = value;
            }
        }

        /// <summary>
        /// 名称
        /// </summary>
        public String Name;
        /// <summary>
        /// 描述 
        /// </summary>
        public String Desp;
        /// <summary>
        /// 是否验证登陆
        /// </summary>
        public bool CheckLogin = true;
        /// <summary>
        /// 是否记录请求日志
        /// </summary>
        public bool WriteRespose = true;
        /// <summary>
        /// 请求参数，必须包含的参数，多个参数使用,分割
        /// 任意包含使用|分割
        /// </summary>
        public String CheckParams = string.Empty;
        /// <summary>
        /// Returns false with an empty errMsg when verification fails. A missing parameter gives a
        /// message that names it.
        /// </summary>
        public bool ValidParams(out string errMsg)
        {
            errMsg = "";
            if (!IsValid)
            {
                return false;
            }

            if (string.IsNullOrEmpty(CheckParams))
            {
                return true;
            }

            // Commas separate required parameters, and "|" separates alternatives. For example,
            // "id,name|code" needs id and at least one of name or code. Empty segments such as in
            // "id,,name" are ignored.
            string[] checkParamList = CheckParams.ToStr().Split(new char[] { ',' });

            foreach (var item in checkParamList)
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }

                var tList = item.Split(new char[] { '|' });
                if (tList.Length == 1)
                {

                    if (string.IsNullOrEmpty(bImpl.Request(item)))
                    {
                        errMsg = string.Format("{0}:{1}", LanguageUtil.InvalidParameter, item);
                        return false;
                    }
                }
                else
                {
                    bool hyExMsg = false;
                    foreach (var t in tList)
                    {
                        if (!string.IsNullOrEmpty(bImpl.Request(t)))
                        {
                            hyExMsg = true;
                            break;
                        }
                    }

                    if (!hyExMsg)
                    {
                        // The alternatives are joined with 或 in the message, so "name|code" is
                        // reported as "name或code".
                        errMsg = string.Format("{0}:{1}", LanguageUtil.InvalidParameter, item.Replace("|", "或"));
                        return false;
                    }
                }
            }

            return true;
        }
        public bool Log = true;
        /// <summary>
        /// 摘要验证
        /// </summary>
        public bool Verify = true;



        /// <summary>
        /// 获取缓存
        /// </summary>
        public object GetCacheVal(BaseHandler handler,Func<object> getCacheValue)
        {
            // Caching needs both the Cache field and a true "Cache" setting. Otherwise
            // getCacheValue runs on every call.
            if (Cache && WebConfigUtil.Get("Cache", "").ToBoolean())
            {
                // The key is the string hash code of the handler type name, user id, user name and
                // the JSON of all request values. Different users or parameters give different
                // text, but distinct texts can still share a hash.
                string key = (handler.GetType().FullName + "_" + bImpl.user.UserId + "_" + bImpl.user.UserName+"_"+JSON.Encode(bImpl.GetAllRequest())).GetHashCode().ToString() ?? "";


                // Hands the key, the factory and an ExpirationPeriod-minute lifetime to
                // CacheUtil.GetCacheItem. The default of 10 means 10 minutes.
                return CacheUtil.GetCacheItem(key, getCacheValue,
                    new TimeSpan(0, 0, ExpirationPeriod, 0));
            }
            else return getCacheValue();

        }

        public bool Cache = false;
        public int ExpirationPeriod = 10;

        #region 验证区域


         
        /// <summary>
        /// IsValid is not stored, so each read runs verification again. It is always true when
        /// Verify is false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return ValidVerify() ;
            }
        }


        public bool ValidVerify()
        {
            if (!Verify) return true;

            return verifyimpl.Verify().success;
        }
        #endregion
    }
}
