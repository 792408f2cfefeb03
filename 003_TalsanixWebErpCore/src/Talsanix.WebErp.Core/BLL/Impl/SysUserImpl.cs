/*
 * Handles employee and customer sign-in, switching between account sets (per-account-set databases
 * listed in the default database's p_sydbGroupTab), password changes, and phone and image
 * verification codes. Login picks the operator for the chosen account set, makes it this
 * instance's dbOperator, matches the name and hashed password in LoginPro, then calls
 * OnLoginSuccess. OnLoginSuccess loads roles and the permission string, records the login, issues
 * a token, caches the user and writes the session. Phone login and phone-verified resets each
 * consume one unused code row sent within the last 30 minutes. The current user is the inherited
 * user, and the anonymous id counts as not logged in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Talsanix.Data.ADO.Abstract;
using Talsanix.Data.ADO.Template;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.safety;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// 系统用户：登录、账套(服务器)切换、密码与验证码
    /// 职员表 p_employeetab，密码以 MD5Util.UserMd5 存放；账套表 p_sydbGroupTab；验证码表 P_ValidCode
    /// </summary>
    public class SysUserImpl : OptBaseImpl, ISysUser
    {
        /// <summary>
        /// 登录凭证(JWT)有效期(秒)：电脑端2小时，手机端30天
        /// </summary>
        private int TokenSeconds => WindowsDirver ? 7200 : 2592000;

        /// <summary>
        /// 验证码有效时间(分钟)
        /// </summary>
        private const int VCodeMinutes = 30;

        /// <summary>
        /// 当前已登录的用户，未登录(匿名用户)时为 null
        /// </summary>
        private LoginUserInfo LoginedUser
        {
            // The inherited user is read once into a local so the check and the returned value
            // refer to the same object.
            get
            {
                var u = user;
                return u == null || u.UserId == AnonymousUserId ? null : u;
            }
        }

        #region 登录

        /// <summary>
        /// Every failure returns success false with msg set: an empty account, an account set that
        /// is missing or unreachable, or no matching employee.
        /// </summary>
        public BaseResponse Login(string LoginAccount, string Pwd, string seriesId, int serverId, LoginType logintype, string ip = null, string osClinetInfo = "")
        {
            var resp = new BaseResponse();
            if (string.IsNullOrEmpty(LoginAccount))
            {
                resp.msg = LanguageUtil.NameOrPwdError;
                return resp;
            }
            string errMsg = "";
            // A positive serverId goes through ChangeServer, which also writes that account set's
            // connection string to the session. Zero or less keeps the current operator.
            AdsOperater operater = serverId > 0 ? ChangeServer(serverId, out errMsg) : dbOperator;
            if (operater == null)
            {
                resp.msg = errMsg;
                return resp;
            }
            // Switching dbOperator first makes LoginPro and the later queries run against the
            // chosen account set.
            dbOperator = operater;

            // InPwd keeps the entered text for the weak-password check, while Pwd holds its hash
            // for matching. A null password is hashed as "".
            var luser = new LoginUserInfo
            {
                UserName = LoginAccount,
                InPwd = Pwd,
                Pwd = MD5Util.UserMd5(Pwd ?? ""),
                SeriesId = seriesId,
                ServerId = serverId,
                LoginType = logintype,
                LoginOs = string.IsNullOrEmpty(osClinetInfo) ? OsModel : osClinetInfo
            };
            DbParameter returnValue = null;
            // The client address falls back to WebUtil.GetIP() when ip is null. The returnValue
            // filled by LoginPro is not read here.
            DataTable dt = LoginPro(luser, null, ip ?? WebUtil.GetIP(), logintype, ref returnValue);
            if (dt == null || dt.Rows.Count == 0)
            {
                resp.msg = LanguageUtil.NameOrPwdError;
                SysLog(string.Format("{0}登录失败", LoginAccount), "登录");
                return resp;
            }

            // The matched rows are passed on so OnLoginSuccess does not query again, and the
            // connection string makes it open its own operator on the same account set.
            luser = OnLoginSuccess(dt, luser, seriesId, serverId, null, operater.ConnectionString, ref resp);
            if (resp.success)
            {
                // The weak-password flag is added only after a successful login, and it replaces
                // resp.other.
                CheckWeekPwd(luser, false, ref resp);
                SysLog(string.Format("{0}登录成功", luser.UserName), "登录");
            }
            return resp;
        }

        /// <summary>
        /// 弱密码检查：登录密码不符合密码规则(WeekPwdReg)时，在返回信息中标记需要修改密码
        /// </summary>
        public void CheckWeekPwd(LoginUserInfo luser, bool setOnly, ref BaseResponse responseinfo)
        {
            if (luser == null || responseinfo == null) return;
            // A password is weak when the entered text is empty or fails WeekPwdRegex.
            bool week = string.IsNullOrEmpty(luser.InPwd) || !RegexUtil.WeekPwdRegex.IsMatch(luser.InPwd);
            // The flag is also kept on the user, in Other, so it survives after the response is
            // sent; setOnly limits the method to this.
            if (luser.Other == null) luser.Other = new Hashtable();
            luser.Other["weekPwd"] = week;
            if (!setOnly)
            {
                responseinfo.other = new Hashtable { { "weekPwd", week } };
            }
        }

        /// <summary>
        /// 切换账套：取得账套的数据库操作器，并记到会话中供之后的请求使用
        /// </summary>
        public AdsOperater ChangeServer(int serverId, out string errMsg)
        {
            // The session is written only when an operator was obtained and a session exists.
            // Otherwise the operator is just returned.
            var operater = GetServerDbOper(serverId, out errMsg);
            if (operater != null && ctx != null && ctx.Session != null)
            {
                SetSessionVal(WebConfigUtil.Session_ConStr, operater.ConnectionString);
            }
            return operater;
        }

        /// <summary>
        /// 按账套ID取数据库操作器(账套配置在默认库的 p_sydbGroupTab 中)
        /// </summary>
        public AdsOperater GetServerDbOper(int serverId, out string errMsg)
        {
            errMsg = "";
            // Zero or less means the default database; errMsg stays empty.
            if (serverId <= 0)
            {
                return new DbTemplate();
            }
            // Account-set rows always come from the default database, whatever account set this
            // instance currently uses.
            var row = GetServerRow(serverId);
            if (row == null)
            {
                errMsg = string.Format("账套{0}不存在", serverId);
                return null;
            }
            string server = DataTableUtil.Get(row, "localIp", "")?.ToString();
            // localIp is preferred; serverIp is used only when localIp is empty.
            if (string.IsNullOrEmpty(server)) server = DataTableUtil.Get(row, "serverIp", "")?.ToString();
            // The builder joins the four key=value pairs into one connection string.
            var builder = new DbConnectionStringBuilder
            {
                ["server"] = server,
                ["database"] = DataTableUtil.Get(row, "dbName", "")?.ToString(),
                ["uid"] = DataTableUtil.Get(row, "dbUser", "")?.ToString(),
                ["pwd"] = DataTableUtil.Get(row, "dbPwd", "")?.ToString()
            };
            try
            {
                var operater = new DbTemplate(builder.ConnectionString, "");
                Exception ex;
                // The connection is tried now so the caller gets null and a readable message
                // instead of a failure on first use.
                if (!operater.ConnectionTest(out ex))
                {
                    errMsg = string.Format("账套{0}连接失败:{1}", serverId, ex?.Message);
                    return null;
                }
                return operater;
            }
            catch (Exception ex)
            {
                errMsg = string.Format("账套{0}连接失败:{1}", serverId, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Uses a fresh default DbTemplate rather than dbOperator, and returns null when no row has
        /// that id.
        /// </summary>
        private DataRow GetServerRow(int serverId)
        {
            var defaultOper = new DbTemplate();
            var dt = defaultOper.ExecuteDataTable("select * from p_sydbGroupTab where id=@id",
                defaultOper.GetParameter("@id", serverId, DbType.Int32));
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        public string GetCurrentServerName()
        {
            // The logged-in user's account set wins over the inherited ServerId. A value of zero
            // or less gives an empty name.
            var serverId = LoginedUser?.ServerId ?? ServerId;
            if (serverId <= 0) return "";
            var row = GetServerRow(serverId);
            return row == null ? "" : DataTableUtil.Get(row, "groupName", "")?.ToString();
        }

        /// <summary>
        /// 登录成功时：按职员信息组装登录用户，取角色与权限，非 setOnly 时记登录信息、写会话并签发登录凭证
        /// </summary>
        public LoginUserInfo OnLoginSuccess(DataTable dtval, LoginUserInfo luser, string seriesId, int serverId, string employeeId, string conStr, ref BaseResponse responseinfo, bool setOnly = false)
        {
            // An empty conStr means the current operator; otherwise a new operator is opened on
            // that connection string.
            AdsOperater operater = string.IsNullOrEmpty(conStr) ? dbOperator : new DbTemplate(conStr, "");
            // When no matched rows are supplied, the employee is loaded by employeeId, so a caller
            // can sign a user in by id alone.
            if (dtval == null || dtval.Rows.Count == 0)
            {
                dtval = operater.ExecuteDataTable("select * from p_employeetab where EmployeeId=@userId and isnull(sign,0)=0",
                    operater.GetParameter("@userId", employeeId, DbType.String));
            }
            // An unknown or deleted employee gives a failed response and returns luser unchanged.
            if (dtval.Rows.Count == 0)
            {
                responseinfo.success = false;
                responseinfo.msg = LanguageUtil.NameOrPwdError;
                return luser;
            }
            DataRow row = dtval.Rows[0];
            luser = luser ?? new LoginUserInfo();
            luser.UserId = DataTableUtil.Get(row, "EmployeeId", "")?.ToString();
            luser.UserName = DataTableUtil.Get(row, "EmployeeName", "")?.ToString();
            // jobNumber falls back to the name when the column is missing.
            luser.UserCode = DataTableUtil.Get(row, "jobNumber", luser.UserName)?.ToString();
            luser.DepCode = DataTableUtil.Get(row, "DepartmentId", "")?.ToString();
            // Pwd now holds the stored hash, replacing the one computed from the entered password.
            luser.Pwd = DataTableUtil.Get(row, "Password", "")?.ToString();
            luser.SeriesId = seriesId;
            luser.ServerId = serverId;
            luser.ConnectionString = operater.ConnectionString;
            // Role ids are joined with commas, so roles 3 and 7 give "3,7".
            luser.RoleIds = string.Join(",", operater.ExecuteDataTable("select roleId from p_systemRoleOperSetTab where roleOperatorId=@userId",
                operater.GetParameter("@userId", luser.UserId, DbType.String)).Rows.Cast<DataRow>().Select(r => r[0]?.ToString()).ToArray());
            luser.PurviewStr = GetPurviewStr(operater, luser);

            // With setOnly the user object and the response are filled, but the database, token
            // cache, session and this.user are left untouched.
            if (!setOnly)
            {
                operater.ExecuteNonQuery("update p_employeetab set OsLastLoginDate=getdate(),LoginOsModel=@os,p_emp_logintype=@lgType where EmployeeId=@userId",
                    operater.GetParameter("@os", luser.LoginOs ?? "", DbType.String),
                    operater.GetParameter("@lgType", (int)luser.LoginType, DbType.Int32),
                    operater.GetParameter("@userId", luser.UserId, DbType.String));
                // The token and the user cache share the same lifetime, TokenSeconds: 7200 s (2 h)
                // or 2592000 s (30 × 86400).
                luser.Token = JwtSecureHelp.CreateToken(luser, TokenSeconds);
                JwtSecureHelp.SetUserCache(luser, TokenSeconds);
                if (ctx != null && ctx.Session != null)
                {
                    SetSessionVal(UserSessionName, luser);
                    SetSessionVal(WebConfigUtil.Session_ConStr, luser.ConnectionString);
                }
                // Setting user makes LoginedUser return this employee for the rest of this
                // instance's work.
                this.user = luser;
            }
            responseinfo.success = true;
            responseinfo.msg = LanguageUtil.Success;
            responseinfo.data = luser;
            return luser;
        }

        /// <summary>
        /// 权限串：可操作菜单ID以逗号分隔，只读菜单为“ID|”(见 PublicUtil.CheckPurview)
        /// </summary>
        private string GetPurviewStr(AdsOperater operater, LoginUserInfo luser)
        {
            // Calls the permission procedure for type 1 and type 2. If type 1 returns "10,12" and
            // type 2 returns "15", the result is "10,12,15|".
            var parts = new List<string>();
            foreach (int type in new[] { 1, 2 })
            {
                try
                {
                    // The procedure's @msg output is required by the call but is not read.
                    DbParameter pMsg = operater.GetParameter("@msg", "", DbType.String, 2000, ParameterDirection.Output);
                    DataSet ds = operater.ExecuteDataSet("p_getAuthorityByEmpid", CommandType.StoredProcedure, new[] {
                        operater.GetParameter("@typeId", type),
                        operater.GetParameter("@empid", luser.UserId),
                        operater.GetParameter("@operatorId", luser.UserId),
                        operater.GetParameter("@operatorName", luser.UserName),
                        pMsg }, "purview");
                    // A type that returns nothing adds no ids. An exception in one type is logged
                    // and the other type still runs, so the string can be partial.
                    if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) continue;
                    // Appending "" turns a null or DBNull pid into text, and empty entries such as
                    // those from ",," are dropped.
                    var ids = (DataTableUtil.Get(ds.Tables[0].Rows[0], "pid", "") + "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    parts.AddRange(type == 1 ? ids : ids.Select(id => id + "|"));
                }
                catch (Exception ex)
                {
                    log.Error("读取用户权限失败", ex);
                }
            }
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// 按账号、密码查询职员；newPwd 不为空时同时改为新密码。returnValue 返回结果(1 成功，0 失败)
        /// </summary>
        public DataTable LoginPro(LoginUserInfo luser, string newPwd, string ip, LoginType logintype, ref DbParameter returnValue)
        {
            // Expects luser.Pwd to be the hash already. Deleted rows (sign not 0) and disabled
            // rows (UseFlag 0) never match, while a null UseFlag counts as enabled.
            DataTable dt = dbOperator.ExecuteDataTable(@"select * from p_employeetab where EmployeeName=@username and isnull([Password],'')=@password and isnull(sign,0)=0 and isnull(UseFlag,1)=1",
                dbOperator.GetParameter("@username", luser.UserName, DbType.String),
                dbOperator.GetParameter("@password", luser.Pwd ?? "", DbType.String));
            // The new password is saved only after a match, for the first matched row; the
            // returned table still holds the old values.
            if (dt.Rows.Count > 0 && !string.IsNullOrEmpty(newPwd))
            {
                dbOperator.ExecuteNonQuery("update p_employeetab set [Password]=@password where EmployeeId=@userId",
                    dbOperator.GetParameter("@password", MD5Util.UserMd5(newPwd), DbType.String),
                    dbOperator.GetParameter("@userId", DataTableUtil.Get(dt.Rows[0], "EmployeeId", ""), DbType.String));
            }
            // The value is only packed into a parameter object: 1 when a row matched, 0 when none
            // did.
            returnValue = dbOperator.GetParameter("@returnValue", dt.Rows.Count > 0 ? 1 : 0, DbType.Int32, 4, ParameterDirection.ReturnValue);
            return dt;
        }

        #endregion

        #region app登录

        /// <summary>
        /// Checks run in this order: phone format, then the code, then the employee lookup. The
        /// code is marked used before the lookup, so a failed lookup still uses it up.
        /// </summary>
        public BaseResponse LoginByPhone(string phone, string phonevcode, string username, string uuid)
        {
            var resp = new BaseResponse();
            if (string.IsNullOrEmpty(phone) || !RegexUtil.PhoneReg.IsMatch(phone))
            {
                resp.msg = LanguageUtil.WrongPhoneNumber;
                return resp;
            }
            if (!UseVCode(phone, phonevcode, uuid))
            {
                resp.msg = LanguageUtil.WrongVCode;
                return resp;
            }
            string sql = "select * from p_employeetab where p_emp_phone=@phone and isnull(sign,0)=0 and isnull(UseFlag,1)=1";
            // The user name narrows the match only when given, yet @username is always supplied so
            // both query forms take the same parameters.
            if (!string.IsNullOrEmpty(username)) sql += " and EmployeeName=@username";
            DataTable dt = dbOperator.ExecuteDataTable(sql,
                dbOperator.GetParameter("@phone", phone, DbType.String),
                dbOperator.GetParameter("@username", username ?? "", DbType.String));
            // Exactly one employee must match: none reports a wrong phone, and more than one asks
            // the user for a user name.
            if (dt.Rows.Count != 1)
            {
                resp.msg = dt.Rows.Count == 0 ? LanguageUtil.WrongPhoneNumber : "该手机号绑定了多个用户，请输入用户名";
                return resp;
            }
            var luser = new LoginUserInfo { LoginType = LoginType.Mobile, LoginOs = OsModel, InPwd = null };
            // The phone login stays on the current account set and connection, and the
            // weak-password check is not run.
            OnLoginSuccess(dt, luser, null, ServerId, null, dbOperator.ConnectionString, ref resp);
            return resp;
        }

        /// <summary>
        /// 校验并使用验证码
        /// </summary>
        private bool UseVCode(string phone, string code, string uuid)
        {
            // Takes the newest unused row for the phone and code sent within VCodeMinutes. A code
            // sent 25 minutes ago passes, one sent 31 minutes ago does not. An empty uuid matches
            // a row with any uuid.
            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(code)) return false;
            DataTable dt = dbOperator.ExecuteDataTable(@"select top 1 id from P_ValidCode where phone=@phone and validcode=@code and isnull(used,0)=0
                    and (isnull(@uuid,'')='' or uuid=@uuid) and sendtime>=dateadd(minute,-" + VCodeMinutes + ",getdate()) order by sendtime desc",
                dbOperator.GetParameter("@phone", phone, DbType.String),
                dbOperator.GetParameter("@code", code, DbType.String),
                dbOperator.GetParameter("@uuid", uuid ?? "", DbType.String));
            if (dt.Rows.Count == 0) return false;
            // Marking the row used means the same code cannot pass a second time.
            dbOperator.ExecuteNonQuery("update P_ValidCode set used=1 where id=@id", dbOperator.GetParameter("@id", dt.Rows[0][0], DbType.Int32));
            return true;
        }

        #endregion

        #region 客户端登录

        /// <summary>
        /// 客户登录：客户编码、公司ID与联系电话均与客户用户表(p_ClientUserTab)一致时登录为客户端用户
        /// </summary>
        public BaseResponse LoginByCustomer(string docCode, string coid, string linkphone)
        {
            // Code, company id and phone must all match exactly (null is treated as ""), and
            // disabled customers are excluded.
            var resp = new BaseResponse();
            DataTable dt = dbOperator.ExecuteDataTable("select * from p_ClientUserTab where docCode=@docCode and coid=@coid and linkPhone=@linkPhone and isnull(disabled,0)=0",
                dbOperator.GetParameter("@docCode", docCode ?? "", DbType.String),
                dbOperator.GetParameter("@coid", coid ?? "", DbType.String),
                dbOperator.GetParameter("@linkPhone", linkphone ?? "", DbType.String));
            if (dt.Rows.Count == 0)
            {
                resp.msg = LanguageUtil.NameOrPwdError;
                return resp;
            }
            var row = dt.Rows[0];
            // A customer user gets no roles or permission string, and UserName falls back to
            // docCode when clientName is missing.
            var luser = new LoginUserInfo
            {
                UserId = DataTableUtil.Get(row, "id", "")?.ToString(),
                UserName = DataTableUtil.Get(row, "clientName", docCode)?.ToString(),
                UserCode = docCode,
                ClientId = coid,
                IsClientUser = true,
                ServerId = ServerId,
                LoginType = LoginType.Mobile,
                LoginOs = OsModel,
                ConnectionString = dbOperator.ConnectionString
            };
            luser.Token = JwtSecureHelp.CreateToken(luser, TokenSeconds);
            JwtSecureHelp.SetUserCache(luser, TokenSeconds);
            // Only the user is stored in the session; the connection string in the session is left
            // as it is.
            if (ctx != null && ctx.Session != null)
            {
                SetSessionVal(UserSessionName, luser);
            }
            this.user = luser;
            resp.success = true;
            resp.msg = LanguageUtil.Success;
            resp.data = luser;
            return resp;
        }

        #endregion

        /// <summary>
        /// 退出登录：清除会话和登录凭证缓存
        /// </summary>
        public void LoginOut()
        {
            // The token cache entry is removed only for a logged-in user holding a token; the
            // session keys are cleared either way.
            var luser = LoginedUser;
            if (luser != null && !string.IsNullOrEmpty(luser.Token))
            {
                JwtSecureHelp.RemoveUserCache(luser.Token);
            }
            if (ctx != null && ctx.Session != null)
            {
                ctx.Session.Remove(UserSessionName);
                ctx.Session.Remove(WebConfigUtil.Session_ConStr);
            }
        }

        /// <summary>
        /// 更新手机端操作系统和应用版本(请求参数 osModel、appVer)
        /// </summary>
        public void UpdOsVersion()
        {
            // Does nothing for an anonymous user. A missing osModel request value falls back to
            // OsModel.
            var luser = LoginedUser;
            if (luser == null) return;
            dbOperator.ExecuteNonQuery("update p_employeetab set LoginOsModel=@os,AppVer=@ver,OsLastLoginDate=getdate() where EmployeeId=@userId",
                dbOperator.GetParameter("@os", Request("osModel", OsModel ?? ""), DbType.String),
                dbOperator.GetParameter("@ver", Request("appVer", ""), DbType.String),
                dbOperator.GetParameter("@userId", luser.UserId, DbType.String));
        }

        #region 修改密码

        /// <summary>
        /// Returns null when the new password is acceptable, otherwise a failed response to return
        /// directly.
        /// </summary>
        private BaseResponse CheckNewPwd(string newpwd, string renewpwd)
        {
            if (string.IsNullOrEmpty(newpwd) || newpwd != renewpwd)
                return new BaseResponse(false, LanguageUtil.DifferentPwd);
            if (!RegexUtil.WeekPwdRegex.IsMatch(newpwd))
                return new BaseResponse(false, "密码必须包含字母、数字和特殊字符，长度8到18位");
            return null;
        }

        /// <summary>
        /// Checks run in this order: logged in, new-password rules, then the old password.
        /// </summary>
        public BaseResponse ResetPwd(string pwd, string newpwd, string renewpwd)
        {
            var luser = LoginedUser;
            if (luser == null) return new BaseResponse(false, LanguageUtil.NoAuthory);
            var r = CheckNewPwd(newpwd, renewpwd);
            if (r != null) return r;
            // No row gives null, which never equals a hash, so the old-password check fails.
            var cur = dbOperator.ExecuteScalar("select isnull([Password],'') from p_employeetab where EmployeeId=@userId",
                dbOperator.GetParameter("@userId", luser.UserId, DbType.String))?.ToString();
            if (cur != MD5Util.UserMd5(pwd ?? ""))
                return new BaseResponse(false, LanguageUtil.WrongOldPwd);
            // DoResetPwd receives the hash, not the plain text.
            return dataImpl.DoResetPwd(luser.UserId, MD5Util.UserMd5(newpwd));
        }

        /// <summary>
        /// 当前用户直接修改密码(弱密码强制修改)
        /// </summary>
        public BaseResponse ResetPwdComp(string newpwd, string renewpwd)
        {
            // Unlike ResetPwd, the old password is not asked for; only login and the password
            // rules are checked.
            var luser = LoginedUser;
            if (luser == null) return new BaseResponse(false, LanguageUtil.NoAuthory);
            var r = CheckNewPwd(newpwd, renewpwd);
            if (r != null) return r;
            return dataImpl.DoResetPwd(luser.UserId, MD5Util.UserMd5(newpwd));
        }

        /// <summary>
        /// 手机验证后修改密码：uuid 为获取验证码时(verifyCode)登记的设备标识
        /// </summary>
        public BaseResponse ResetPwdCompByverify(string newPwd, string renewPwd, string uuid)
        {
            // The newest unused row for this uuid within VCodeMinutes is joined to its employee by
            // phone, and by user name when the row has one. That row is marked used, and the
            // employee's password is reset.
            var r = CheckNewPwd(newPwd, renewPwd);
            if (r != null) return r;
            if (string.IsNullOrEmpty(uuid)) return new BaseResponse(false, LanguageUtil.WrongVCode);
            DataTable dt = dbOperator.ExecuteDataTable(@"select top 1 v.id,e.EmployeeId from P_ValidCode v inner join p_employeetab e on e.p_emp_phone=v.phone and (isnull(v.username,'')='' or e.EmployeeName=v.username)
                    where v.uuid=@uuid and isnull(v.used,0)=0 and v.sendtime>=dateadd(minute,-" + VCodeMinutes + ",getdate()) and isnull(e.sign,0)=0 order by v.sendtime desc",
                dbOperator.GetParameter("@uuid", uuid, DbType.String));
            if (dt.Rows.Count == 0) return new BaseResponse(false, LanguageUtil.WrongVCode);
            dbOperator.ExecuteNonQuery("update P_ValidCode set used=1 where id=@id", dbOperator.GetParameter("@id", dt.Rows[0]["id"], DbType.Int32));
            return dataImpl.DoResetPwd(dt.Rows[0]["EmployeeId"]?.ToString(), MD5Util.UserMd5(newPwd));
        }

        /// <summary>
        /// 初始化密码：仅密码为空的用户可设置
        /// </summary>
        public BaseResponse InitializePwd(string username, string newpwd, string renewpwd)
        {
            // Only employees with that name whose password is still empty are updated; if several
            // such rows share the name, all of them are.
            var r = CheckNewPwd(newpwd, renewpwd);
            if (r != null) return r;
            int n = dbOperator.ExecuteNonQuery("update p_employeetab set [Password]=@password where EmployeeName=@username and isnull([Password],'')='' and isnull(sign,0)=0",
                dbOperator.GetParameter("@password", MD5Util.UserMd5(newpwd), DbType.String),
                dbOperator.GetParameter("@username", username ?? "", DbType.String));
            // Zero updated rows means the password was already set or the name did not match.
            return n > 0 ? new BaseResponse(true, LanguageUtil.Success) : new BaseResponse(false, LanguageUtil.IllegalOperation);
        }

        /// <summary>
        /// 按名称查用户；rec 为数字时只取前 rec 条
        /// </summary>
        public IList<LoginUserInfo> GetUserByName(string LoginAccount, string rec)
        {
            // A rec of "20" adds "top 20" to the query; a value of zero or less leaves the list
            // unlimited.
            int top = StructUtil.ToInt32(rec);
            DataTable dt = dbOperator.ExecuteDataTable(string.Format(@"select {0} EmployeeId,EmployeeName,jobNumber,DepartmentId from p_employeetab
                    where isnull(sign,0)=0 and isnull(UseFlag,1)=1 and EmployeeName like @name order by EmployeeName", top > 0 ? "top " + top : ""),
                dbOperator.GetParameter("@name", "%" + (LoginAccount ?? "") + "%", DbType.String));
            return dt.Rows.Cast<DataRow>().Select(row => new LoginUserInfo
            {
                UserId = DataTableUtil.Get(row, "EmployeeId", "")?.ToString(),
                UserName = DataTableUtil.Get(row, "EmployeeName", "")?.ToString(),
                UserCode = DataTableUtil.Get(row, "jobNumber", "")?.ToString(),
                DepCode = DataTableUtil.Get(row, "DepartmentId", "")?.ToString()
            }).ToList();
        }

        #endregion

        /// <summary>
        /// 职员在 lasttime 之后的定位记录
        /// </summary>
        public BaseResponse GetGPSLoction(string userid, string lasttime)
        {
            DateTime since;
            // A missing or unparseable lasttime falls back to today's midnight; only records
            // strictly later than it are returned.
            if (!DateTime.TryParse(lasttime, out since)) since = DateTime.Today;
            DataTable dt = dbOperator.ExecuteDataTable("select * from Crm_EmployeeLocation where employeeId=@userId and createTime>@since order by createTime",
                dbOperator.GetParameter("@userId", userid ?? "", DbType.String),
                dbOperator.GetParameter("@since", since, DbType.DateTime));
            // tot carries the row count alongside the table.
            return new BaseResponse(true, "") { data = dt, tot = dt.Rows.Count };
        }

        /// <summary>
        /// 生成图片验证码：验证码存缓存(键 codekey，5分钟)，data 返回 png 图片的 base64
        /// </summary>
        public BaseResponse GenerateCaptcha(string codekey)
        {
            if (string.IsNullOrEmpty(codekey)) return new BaseResponse(false, LanguageUtil.InvalidParameter);
            const string chars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            var code = new char[4];
            var buf = new byte[4];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(buf);
            }
            // Because 256 is a multiple of 32, each byte modulo 32 picks every character equally
            // often; byte 200 gives index 8, which is 'A'.
            for (int i = 0; i < code.Length; i++) code[i] = chars[buf[i] % chars.Length];
            var text = new string(code);
            // The text expires five minutes after it is set, and a later call with the same key
            // replaces it.
            CacheUtil.Set(codekey, text, TimeSpan.FromMinutes(5));

            using (var bmp = new Bitmap(90, 32))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 16, FontStyle.Bold))
            using (var ms = new MemoryStream())
            {
                // The noise lines are seeded from the same random bytes, so they differ with each
                // code.
                var rnd = new Random(BitConverter.ToInt32(buf, 0));
                g.Clear(Color.White);
                for (int i = 0; i < 6; i++)
                    g.DrawLine(Pens.LightGray, rnd.Next(90), rnd.Next(32), rnd.Next(90), rnd.Next(32));
                g.DrawString(text, font, Brushes.DarkBlue, 6, 3);
                bmp.Save(ms, ImageFormat.Png);
                // The image is returned as a data URI that can be used directly as an image
                // source.
                return new BaseResponse(true, "") { data = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray()) };
            }
        }

        /// <summary>
        /// 登记手机验证码(获取验证码时)
        /// </summary>
        public BaseResponse verifyCode(string phoneNumber, string phoneCode, string username, string uuid)
        {
            // Stores the code the caller supplies together with the sending time, client address,
            // user name and uuid; it neither creates nor sends the code.
            if (string.IsNullOrEmpty(phoneNumber) || !RegexUtil.PhoneReg.IsMatch(phoneNumber))
                return new BaseResponse(false, LanguageUtil.WrongPhoneNumber);
            if (string.IsNullOrEmpty(phoneCode))
                return new BaseResponse(false, LanguageUtil.WrongVCode);
            dbOperator.ExecuteNonQuery("insert into P_ValidCode(phone,sendtime,validcode,ip,username,uuid)values(@phone,getdate(),@validcode,@ip,@username,@uuid)",
                dbOperator.GetParameter("@phone", phoneNumber, DbType.String),
                dbOperator.GetParameter("@validcode", phoneCode, DbType.String),
                dbOperator.GetParameter("@ip", WebUtil.GetIP() ?? "", DbType.String),
                dbOperator.GetParameter("@username", username ?? "", DbType.String),
                dbOperator.GetParameter("@uuid", uuid ?? "", DbType.String));
            return new BaseResponse(true, LanguageUtil.Success);
        }

        /// <summary>
        /// 修改当前用户绑定的手机号(请求参数 phone、vcode)
        /// </summary>
        public BaseResponse ResetPwdByPhone()
        {
            // Changes the current user's bound phone after the code for the new phone passes
            // UseVCode.
            var luser = LoginedUser;
            if (luser == null) return new BaseResponse(false, LanguageUtil.NoAuthory);
            string phone = Request("phone", "");
            if (!RegexUtil.PhoneReg.IsMatch(phone)) return new BaseResponse(false, LanguageUtil.WrongPhoneNumber);
            if (!UseVCode(phone, Request("vcode", ""), Request("uuid", ""))) return new BaseResponse(false, LanguageUtil.WrongVCode);
            dbOperator.ExecuteNonQuery("update p_employeetab set p_emp_phone=@phone where EmployeeId=@userId",
                dbOperator.GetParameter("@phone", phone, DbType.String),
                dbOperator.GetParameter("@userId", luser.UserId, DbType.String));
            return new BaseResponse(true, LanguageUtil.Success);
        }

        /// <summary>
        /// 忘记密码时取用户绑定的手机号(中间4位隐藏)
        /// </summary>
        public BaseResponse GetPhoneNumber(string name)
        {
            var phone = dbOperator.ExecuteScalar("select top 1 p_emp_phone from p_employeetab where EmployeeName=@name and isnull(sign,0)=0",
                dbOperator.GetParameter("@name", name ?? "", DbType.String))?.ToString() ?? "";
            // Only an 11-character number counts as bound; anything else gives a failed response.
            if (phone.Length != 11) return new BaseResponse(false, "该用户未绑定手机号");
            // The middle four digits are masked, so "12345678901" becomes "123****8901".
            return new BaseResponse(true, "") { data = phone.Substring(0, 3) + "****" + phone.Substring(7) };
        }
    }
}
