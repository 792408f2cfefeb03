/*
 * Holds the state of one interface request: the definition and source row it was built from, the
 * parameters grouped by RequestBody kind in AllPms, the request outcome in ReqPms, and the values
 * read back from it. Headers, PostPms, GetPms and SendBody are built lazily from AllPms and
 * cached. Assigning AllPms clears all four caches, so they are rebuilt from the new value. Success
 * combines the transport result in ReqPms with a comparison of SuccessValue against the
 * definition's isSucceedCond. EncryptByPrivateKey is a separate helper that RSA-encrypts a UTF-8
 * string with a private key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Mime = System.Net.Mime;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talsanix.Data.Api.Entities;
using Talsanix.Web.Core.Log;
using Talsanix.Web.Core.Util.safety;

namespace Talsanix.Data.Api.BLL
{
    /// <summary>
    /// 请求入数据缓存类
    /// </summary>
    public class ApiReqModel
    {
        /// <summary>
        /// 是否继续循环请求的标志
        /// </summary>
        public bool GoOn
        {
            get; set;
        } = true;
        /// <summary>
        /// 使用自定义的返回信息，不会使用接口返回的信息（可以自己定义返回信息，但不能解析返回值）
        /// </summary>
        public bool CusResultMsg
        {
            get; set;
        } = false;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="model"></param>
        /// <param name="sourceRow"></param>
        public ApiReqModel(ApiModel model, DataRow sourceRow)
        {
            // sourceRow may be null; in that case UseRepushSendData depends only on
            // IsFailedRepush.
            apiModel = model;
            this.sourceRow = sourceRow;
        }
        /// <summary>
        /// 接口发送数据的行
        /// </summary>
        public int dataIndex { get; set; }
        /// <summary>
        /// 接口model
        /// </summary>
        public ApiModel apiModel { get; private set; }
        /// <summary>
        /// 接口发送的原数据
        /// </summary>
        public DataRow sourceRow { get; private set; }

        /// <summary>
        /// 是否使用重推发送的数据
        /// </summary>
        public bool UseRepushSendData => apiModel.IsFailedRepush && (apiModel.IsEventDelete || this.sourceRow == null);

        #region request params
        /// <summary>
        /// 请求headers
        /// </summary>
        private Dictionary<string, string> _headers;
        /// <summary>
        /// header的参数
        /// </summary>
        public Dictionary<string, string> Headers
        {
            get
            {
                // Built once for each AllPms value; if there is no Header group, the property
                // returns null and checks again on the next read.
                if (_headers == null && AllPms != null && AllPms.ContainsKey((int)RequestBody.Header))
                {
                    _headers = new Dictionary<string, string>();
                    foreach (DictionaryEntry row in AllPms[(int)RequestBody.Header])
                    {
                        // Each value is JSON-encoded with Web.Core.Util.JSON, a null key becomes
                        // the empty string, and keys whose text is the same overwrite each other.
                        _headers[row.Key?.ToString() ?? ""] = Web.Core.Util.JSON.Encode(row.Value);
                    }
                }
                return _headers;
            }
        }
        private Hashtable _postPms;
        /// <summary>
        /// post的参数,不是chenkType=2的接口
        /// </summary>
        public Hashtable PostPms
        {
            get
            {
                if (_postPms == null && AllPms != null && AllPms.ContainsKey((int)RequestBody.Body))
                {
                    // Returns the Body group's Hashtable itself, not a copy, so changes made to it
                    // also show in AllPms.
                    _postPms = AllPms[(int)RequestBody.Body];
                }
                return _postPms;
            }
        }
        private Hashtable _getPms;
        /// <summary>
        /// get参数
        /// </summary>
        public Hashtable GetPms
        {
            get
            {
                if (_getPms == null && AllPms != null && AllPms.ContainsKey((int)RequestBody.Param))
                {
                    // Like PostPms, this is the Param group's own Hashtable, and it stays null
                    // while that group is absent.
                    _getPms = AllPms[(int)RequestBody.Param];
                }
                return _getPms;
            }
        }
        private string _sendBody;
        public string SendBody
        {
            get
            {
                // The All group is flattened into one string by appending each JSON-encoded value
                // with no separator. The values follow the Hashtable's enumeration order, which
                // does not follow insertion order.
                if (_sendBody == null && AllPms != null && AllPms.ContainsKey((int)RequestBody.All))
                {
                    var allPms = AllPms[(int)RequestBody.All];
                    StringBuilder builder = new StringBuilder();
                    foreach (DictionaryEntry row in allPms)
                    {
                        builder.Append(Web.Core.Util.JSON.Encode(row.Value));
                    }
                    _sendBody = builder.ToString();
                }
                return _sendBody;
            }
        }
        /// <summary>
        /// 全部参数
        /// </summary>
        public Dictionary<int, Hashtable> AllPms
        {
            get { return _allPms; }
            // Clearing the four cached views keeps them in step with the new dictionary; changing
            // the existing dictionary in place does not clear them.
            set
            {
                _headers = null;
                _postPms = null;
                _getPms = null;
                _sendBody = null;
                _allPms = value;
            }
        }
        #endregion
        /// <summary>
        /// 请求参数
        /// </summary>
        public RequestParams ReqPms { get; set; }
        #region 接口请求返回相关
        /// <summary>
        /// 返回字符串
        /// </summary>
        public string Result => ReqPms?.Result;
        /// <summary>
        /// 返回jObject
        /// </summary>
        public JObject JResult => ReqPms?.JResult;
        /// <summary>
        /// 从返回值中获取需要的参数集合
        /// </summary>
        public Hashtable ResultPms { get; set; }
        /// <summary>
        /// 异常发生原因
        /// </summary>
        public Exception Ex { get; set; }
        /// <summary>
        /// 日志错误信息
        /// </summary>
        public string ErrMsg { get; set; }
        /// <summary>
        /// 日志成返回信息
        /// </summary>
        public string ResultMsg { get; set; }
        /// <summary>
        /// Backing store for AllPms; assign it through the property so the derived caches are
        /// cleared.
        /// </summary>
        private Dictionary<int, Hashtable> _allPms;

        /// <summary>
        /// 成功标记字段取到的值
        /// </summary>
        public string SuccessValue { get; set; }
        /// <summary>
        /// 返回参数字段取到的值
        /// </summary>
        public string ResultValue { get; set; }
        /// <summary>
        /// url
        /// </summary>
        public string Url => ReqPms?.Url ?? apiModel.Url;
        /// <summary>
        /// 接口请求是否成功
        /// </summary>
        public bool ReqSuccess => ReqPms != null && ReqPms.Success;
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success => ReqPms != null && ReqPms.Success && apiModel != null && (SuccessValue ?? "").Equals(apiModel.isSucceedCond);
        /// <summary>
        /// 日志的ID
        /// </summary>
        public int LogId { get; set; }
        #endregion
    }

    public class EncryptByPrivateKey
    {
        /// <summary>
        /// Encrypts the UTF-8 bytes of content through RASUtil with PKCS#1 padding. It then
        /// replaces each '+' with "%2B", so the plus signs survive being placed in a URL query or
        /// form value, where a bare '+' is read as a space.
        /// </summary>
        public static string RSAEncode(string content,string privateKey)
        {
            byte[] data = Encoding.GetEncoding("UTF-8").GetBytes(content);
            return RASUtil.EncryptWithPrivateKey(privateKey, data, "RSA/ECB/PKCS1Padding").Replace("+", "%2B");
        }
    }
}
