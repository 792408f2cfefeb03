/*
 * Sends and checks SMS phone verification codes. SendPhoneCode is the entry point: it checks the
 * phone number and a cached image captcha, slows down repeat requests, caps daily sends per IP,
 * reuses or creates a code, sends it through the Aliyun SMS API (SendSMS), and records it in
 * P_ValidCode. VerfyCode later checks a submitted code against the rows in P_ValidCode.
 * GetLastCodeSendTime, GetCurrentValidCodeInfo and VerfyCode all look only at rows from the last
 * 30 minutes. The session key "phonevcode" also shapes the flow, because a second request within 5
 * minutes needs it.
 */
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Impl.ADO;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;
using PostSharp.Aspects.Dependencies;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public class SMSImpl : OptBaseImpl, ISMS
    {
        /// <summary>
        /// Daily cap for one IP. The check uses "greater than", so sending stops once more than 10
        /// rows already exist for today.
        /// </summary>
        static readonly int TotSendPhoneCodeOneDayOneIP = 10; //发送多少条验证码

        public SMSImpl() : base()
        {
            // Runs UpdateImpl().UpdatePhoneCode() each time an instance is built, so it happens
            // before any method here is called.
            new UpdateImpl().UpdatePhoneCode();
        }

        /// <summary>
        /// On failure, bres.data is -2 when a repeat request comes without vcode, and -1 when vcode
        /// is wrong or the IP cap is hit. After any send attempt it is 1, and bres.success then
        /// carries the SMS result.
        /// </summary>
        public Talsanix.Web.Core.Entities.BaseResponse SendPhoneCode( string phone, string vcode, string imgcode, string codekey)
        {
            Talsanix.Web.Core.Entities.BaseResponse bres = new Talsanix.Web.Core.Entities.BaseResponse() { success = false };
            if (string.IsNullOrEmpty(phone) || !RegexUtil.PhoneReg.IsMatch(phone))
            {
                bres.msg = LanguageUtil.WrongPhoneNumber;
                return bres;
            }
            else if (string.IsNullOrEmpty(imgcode))
            {
                bres.success = false;
                bres.msg = "请输入图片验证码";
                return bres;
            }
            else
            {
                // A valid captcha returns 1 and falls through. -1 means the cached captcha is
                // missing or empty, and 0 means it did not match.
                int imgretunvalue = ValidateCaptcha(imgcode, codekey);
                if (imgretunvalue == -1)
                {
                    bres.success = false;
                    bres.msg = "图片验证码已失效，请刷新重试";
                    return bres;
                }
                else if (imgretunvalue == 0)
                {
                    bres.success = false;
                    bres.msg = "图片验证码错误";
                    return bres;
                }
            }
            // If no send happened in the last 30 minutes, this is now minus 30 minutes, so the
            // 5-minute check below passes. Example: with the last send 3 minutes ago, 3 < 5, so
            // the session code must match.
            var lastSendTime = GetLastCodeSendTime(phone);
            if ((DateTime.Now - lastSendTime).TotalMinutes < 5)
            {
                string phonecode = ctx.Session["phonevcode"]?.ToString()??"";

                if (string.IsNullOrEmpty(vcode))
                {
                    bres.data = -2;
                    bres.msg = string.Format("验证码发送频繁请5分钟后再试");
                    return bres;
                }
                if (!vcode.Equals(phonecode))
                {
                    bres.data = -1;
                    bres.msg = string.Format(LanguageUtil.WrongVCode);
                    return bres;
                }
            }
            // The session code is cleared whether or not it was checked, so each session code gets
            // past the check at most once.
            ctx.Session.Remove("phonevcode");
            string ip = WebUtil.GetIP();

            int totSend = GetTotValidCodeInfoByIp(ip);
            if(totSend > TotSendPhoneCodeOneDayOneIP)
            {
                bres.data = -1;
                bres.msg = string.Format("发送数量{0}", LanguageUtil.LimitOfTheNumber);
                return bres;
            }
            // If there is an unused code from the last 30 minutes, the same code is sent again. A
            // new 6-digit code is made only when there is no such row or it is older than 30
            // minutes.
            var dt = GetCurrentValidCodeInfo(phone);
            string code = "";
            bool retValue = false;
            double totSeconds = 31; //超过30分钟重新生成验证码
            if (dt.Rows.Count > 0)
            {
                var dr = dt.Rows[0];
                string sendtime = dr["sendtime"]?.ToString()??"";
                code = dr["validcode"]?.ToString()??"";
                if (!string.IsNullOrEmpty(sendtime))
                {

                    DateTime st = DateTime.Parse(sendtime);
                    DateTime now = DateTime.Now;
                    totSeconds = (now - st).TotalMinutes;
                    if (totSeconds > 30)
                    {
                        code = randomnumber(6);
                    }
                }
            }
            else
            {
                code = randomnumber(6);
            }

            string resultMsg = "";
            // A P_ValidCode row is written only when SendSMS succeeds. So a failed send does not
            // count toward the IP cap or the 5-minute check.
            retValue = SendSMS( phone, code,out resultMsg);
            if (retValue)
            {
                GenerateCode( phone, code, ip);
                log.Info(string.Format("向“{0}”发送短信，ip：{1}",  phone,ip));
            }
            bres.data = 1;
            bres.success = retValue;
            bres.msg = resultMsg;
            return bres;
        }

        /// <summary>
        /// 验证图形验证码
        /// </summary>
        /// <param name="code"></param>
        /// <param name="codeKey"></param>
        /// <returns></returns>
        private int ValidateCaptcha(string code, string codeKey)
        {
            // The captcha is read from the cache under codeKey, the key the client was given along
            // with the image.
            Type strType = typeof(String);
            object cacheCode = CacheUtil.Get(codeKey, strType);
            if (cacheCode == null)
            {
                return -1;
            }
            string suggestCode = cacheCode.ToString();
            if (String.IsNullOrEmpty(suggestCode))
            {
                return -1;
            }
            // The comparison ignores case, so "aB3d" matches "AB3D".
            var result = String.Equals(suggestCode, code, StringComparison.OrdinalIgnoreCase);

       
            // The entry is removed after any comparison, matched or not, so each captcha can be
            // tried only once. The -1 paths return before this line, so nothing is removed there.
            CacheUtil.Remove(codeKey);
            return result ? 1 : 0;
        }

        public bool GenerateCode(string phone, string validcode,string ip)
        {
            // sendtime comes from the database clock (getdate()), while the time windows in the
            // other queries use DateTime.Now from the web server.
            string sql = "insert into P_ValidCode(phone,sendtime,validcode,ip)values(@phone,getdate(),@validcode,@ip)";
            DbParameter[] paras = new DbParameter[] {
                dbOperator.GetParameter("@phone",phone, DbType.String),
                dbOperator.GetParameter("@validcode", validcode, DbType.String),
                dbOperator.GetParameter("@ip", ip, DbType.String)
            };

            return dbOperator.ExecuteNonQuery(sql, paras) > 0;
        }

        /// <summary>
        /// 发送短信
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="msg"></param>
        /// <param name="resultMsg"></param>
        /// <returns></returns>
        public bool SendSMS(string phone,string msg ,out string resultMsg)
        {
            resultMsg = "";
            // The SMS user name and password from the config become the access credentials for the
            // Aliyun client profile below.
            if (string.IsNullOrEmpty(WebConfigUtil.SMSUserName) || string.IsNullOrEmpty(WebConfigUtil.SMSPwd))
            {
                resultMsg = "向发送短信失败，未配置短信平台用户名密码";
                log.Debug(resultMsg);
                return false;
            }

            DataTable t = new DataTable();
          
            var r = t.NewRow();
            resultMsg = "";
            
            // The code is wrapped in SMSParamDto and serialized to JSON to fill TemplateParam.
            // Encoding to UTF-8 and decoding again gives back the same string.
            SMSParamDto<string> smsp = new SMSParamDto<string>(msg);
            var str = JsonConvert.SerializeObject(smsp);
            var bytes = Encoding.UTF8.GetBytes(str);
            string s = Encoding.UTF8.GetString(bytes);
          

            // Only templates with issend = 0 are used. Ordered by sendobject, the first row
            // supplies both the sign name and the template code.
            string sql = "select id,templeteId, tempContent, sendobject from P_SystemSMSTempleteTab where issend = 0 order by sendobject";
            var dt = dbOperator.ExecuteDataTable(sql, true);
            if (dt.Rows.Count == 0)
            {
                resultMsg = "发送短信失败，未配置短信发送模版";
                return false;
            }
            string singname = DataTableUtil.Get(dt.Rows.Cast<DataRow>().FirstOrDefault(), "sendobject", null).ToString();
            string temcode = DataTableUtil.Get(dt.Rows.Cast<DataRow>().FirstOrDefault(), "templeteId", null).ToString();

            try
            {
                // All calls go through the cn-chengdu profile and the dysmsapi.aliyuncs.com
                // endpoint with action SendSms.
                IClientProfile profile = DefaultProfile.GetProfile("cn-chengdu", WebConfigUtil.SMSUserName, WebConfigUtil.SMSPwd);
                DefaultAcsClient client = new DefaultAcsClient(profile);
                CommonRequest request = new CommonRequest();
                request.Method = MethodType.POST;
                request.Domain = "dysmsapi.aliyuncs.com";
                request.Version = "2017-05-25";
                request.Action = "SendSms";
                request.AddQueryParameters("PhoneNumbers", phone);
                request.AddQueryParameters("SignName", singname);
                request.AddQueryParameters("TemplateCode", temcode);
                request.AddQueryParameters("TemplateParam", s);
                CommonResponse response = client.GetCommonResponse(request);
                var data = Encoding.UTF8.GetString(response.HttpResponse.Content);
                var body = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                object retCode = null;
                // The send counts as a success only when the JSON reply has a "Code" value equal
                // to "OK". Any other reply is logged along with its raw body.
                if (body == null || !body.TryGetValue("Code", out retCode) || !"OK".Equals(retCode?.ToString()))
                {
                    resultMsg = "发送短信失败";
                    log.Debug(resultMsg + "：" + data);
                    return false;
                }
                // The user message shows only the last four digits, for example "...5678" for a
                // number ending in 5678.
                string _phone = phone.Substring(phone.Length - 4);
                resultMsg = string.Format("已向尾号{0}发送验证码，请注意查收！", _phone);

                return true;
            }
            catch (ServerException e)
            {
                return false;
            }
            catch (ClientException e)
            {
                return false;
            }
            catch (Exception ex)
            {
                return false;

            }
        }

        //发送验证码
        private string randomnumber(int length = 4)
        {
            string strs = string.Empty;
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[1];
                while (strs.Length < length)
                {
                    rng.GetBytes(buffer);
                    // Bytes 250 to 255 are skipped so that byte % 10 gives each digit 0 to 9 with
                    // equal chance (25 bytes each).
                    if (buffer[0] >= 250) continue;
                    int a = buffer[0] % 10;
                    if (!strs.Contains(a.ToString()))//为了保证随机产生的每一位数不重复
                    {
                        strs = strs + a;
                    }
                }
            }
            return strs;
        }

        //根据ip验证发送短信次数
        public int GetTotValidCodeInfoByIp(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return 0;
            // The range runs from midnight today to midnight tomorrow, as date-only strings, so
            // the count covers today's sends. With no rows, sum(1) is NULL instead of 0.
            var sql = string.Format("select sum(1) from P_ValidCode where ip=@ip and sendtime>='{0:yyyy-MM-dd}' and sendtime<='{1:yyyy-MM-dd}' ",DateTime.Now,DateTime.Now.AddDays(1) );
            DbParameter[] paras = new DbParameter[] { dbOperator.GetParameter("@ip", ip, DbType.String) };

            return StructUtil.ToInt32(dbOperator.ExecuteScalar(sql, paras));            
        }

        public DataTable GetCurrentValidCodeInfo(string phone)
        {

            // Returns at most the newest unused code sent to this phone in the last 30 minutes.
            var sql = string.Format("select top 1 * from P_ValidCode where phone=@phone and sendtime>='{0:yyyy-MM-dd HH:mm:ss}' and  isnull(used ,0)=0 order by sendtime desc", DateTime.Now.AddMinutes(-30));
            DbParameter[] paras = new DbParameter[] { dbOperator.GetParameter("@phone", phone, DbType.String) };

            return dbOperator.ExecuteDataTable(sql, paras);
        }

        public DateTime GetLastCodeSendTime(string phone)
        {
            var sql = string.Format("select top 1 sendtime from P_ValidCode where phone=@phone and sendtime>='{0:yyyy-MM-dd HH:mm:ss}'  order by sendtime desc", DateTime.Now.AddMinutes(-30));
            DbParameter[] paras = new DbParameter[] { dbOperator.GetParameter("@phone", phone, DbType.String) };
            string stime = dbOperator.ExecuteScalar(sql, paras)?.ToString()??"";
            DateTime dt = DateTime.Now.AddMinutes(-30);
            if (!string.IsNullOrEmpty(stime)) {
                DateTime.TryParse(stime, out dt);
                
            }
            return dt;
        }

        /// <summary>
        /// In normal mode, only the newest unused code from the last 30 minutes is compared, so an
        /// older code fails even if it has not been used. A match sets used=1, so it can pass only
        /// once. With useOld, any matching code from the last 10 minutes passes, used or not, and
        /// nothing is marked.
        /// </summary>
        public bool VerfyCode(string phone, string code, bool useOld = false)
        {
            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(code)) return false;
            var sql = string.Format("select top 1 validcode,id from P_ValidCode where isnull(used,0)=0 and phone=@phone and sendtime>='{0:yyyy-MM-dd HH:mm:ss}' order by sendtime desc", DateTime.Now.AddMinutes(-30));
            if (useOld)
            {
                sql = string.Format("select top 1 validcode,id from P_ValidCode where phone=@phone and validcode=@validcode and sendtime>='{0:yyyy-MM-dd HH:mm:ss}' order by sendtime desc", DateTime.Now.AddMinutes(-10));
            }
                DbParameter[] paras = new DbParameter[] {
                dbOperator.GetParameter("@phone", phone, DbType.String),
                dbOperator.GetParameter("@validcode", code, DbType.String)
            };
            var dt = dbOperator.ExecuteDataTable(sql, paras);
            if (useOld && dt.Rows.Count > 0)
            {
                return true;
            }
            if (dt.Rows.Count > 0 && code == (dt.Rows[0]["validcode"]?.ToString()??""))
            {
                sql = "update P_ValidCode set used=1 where id=@id";
                // Only @id is used by the update statement. The @phone parameter passed with it is
                // not referenced.
                dbOperator.ExecuteNonQuery(sql, new DbParameter[] {
                    dbOperator.GetParameter("@phone", phone, DbType.String),
                    dbOperator.GetParameter("@id", (dt.Rows[0]["id"]?.ToString() ?? ""), DbType.String)
                });
                return true;
            }
            return false;
        }
    }
}
