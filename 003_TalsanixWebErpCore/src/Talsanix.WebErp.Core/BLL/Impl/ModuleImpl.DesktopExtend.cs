/*
 * Supplies the desktop screen for the current user. Most methods read rows through dataImpl or
 * dbOperator and wrap them in a BaseResponse with data, tot and success. Search results and
 * common-use menus are filtered by the user's PurviewStr before they are returned. Common-use
 * shortcuts for a card are added and removed by a generated SQL batch, and the refreshed list from
 * GetDeskTopCommonUse comes back in other. CheckModuleOrBill and ConvertDllName classify or
 * translate a module identifier without changing any data.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// 台式机上直接用快捷方式中的【组件】的划分，展示界面
        /// </summary>
        /// <returns></returns>
        public BaseResponse GetBSDesktopExtend()
        {
            var response = new BaseResponse();
            var dtGroup = dataImpl.GetBSDesktopExtend(user.UserId, user.UserName);

            var listGroup = new List<Hashtable>();
            foreach (DataRow dr in dtGroup.Rows)
            {
                var oper = DataTableUtil.ToHashTable(dr);
                // Every row is stamped with the caller's id as operatorid, which overwrites any
                // column of that name that the query returned.
                oper["operatorid"] = user.UserId;
                listGroup.Add(oper);
            }
            response.data = listGroup;
            response.tot = listGroup.Count;
            response.success = true;

            return response;
        }

        public BaseResponse GetDesktopModuleOper(string dllcoid)
        {
            var response = new BaseResponse();
            var dtOper = dataImpl.GetDesktopModuleOper(user.UserId, dllcoid);

            var listOper = new List<Hashtable>();
            foreach (DataRow dr in dtOper.Rows)
            {
                var oper = DataTableUtil.ToHashTable(dr);
                oper["operatorid"] = user.UserId;
                listOper.Add(oper);
            }
            response.data = listOper;
            response.tot = listOper.Count;
            response.success = true;

            return response;
        }
        /// <summary>
        /// 获取个性化左侧板块（就只会有一个）
        /// </summary>
        /// <returns></returns>
        public BaseResponse GetDesktopModuleLeft()
        {
            var response = new BaseResponse();
            var dt = dataImpl.GetDesktopModuleLeft();

            // The whole table is converted, not a single row, while tot reports how many rows it
            // holds.
            response.data = DataTableUtil.ToHashTable(dt);
            response.tot = dt.Rows.Count;
            response.success = true;

            return response;
        }
        public BaseResponse GetDesktopModuleMain(string dllcoid)
        {
            var response = new BaseResponse();
            // This call finishes before GetDesktopModuleMain reads rows for the same dllcoid.
            dataImpl.CheckAndFillDesktopModuleMain(dllcoid);
            var dt = dataImpl.GetDesktopModuleMain(user.UserId, user.UserName, dllcoid);

            response.data = DataTableUtil.ToHashTable(dt);
            response.tot = dt.Rows.Count;
            response.success = true;

            return response;
        }

        public BaseResponse GetDeskQueryResult(string queryText)
        {
            var response = new BaseResponse();
            var dt = dataImpl.GetDeskQueryResult(queryText);
            response.success = true;
            // An empty query result still reports success, with data null and tot 0.
            if (dt.Rows.Count > 0)
            {
                // A row is kept only when util.CheckPurview returns a non-empty string for its id
                // against PurviewStr, and a null id is checked as "". When no row survives, data
                // is set to null instead of calling CopyToDataTable, which throws on an empty
                // sequence.
                var listdr = dt.AsEnumerable().Where(row => (
                    !string.IsNullOrEmpty(util.CheckPurview(user.PurviewStr, row["id"]?.ToString() ?? ""))
                )).ToList();
                response.data = (listdr!=null && listdr.Count>0) ? listdr.CopyToDataTable() : null;
                response.tot = listdr==null? 0: listdr.Count;
            }
            else
            {
                response.data = null;
                response.tot = 0;
            }
            return response;
        }
        /// <summary>
        /// 查询是模块还是单据
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public BaseResponse CheckModuleOrBill(string moduleId)
        {
            var response = new BaseResponse();
            var data = new Hashtable();
            ModuleBase module = GetBaseModule(moduleId,"");
            // The isbase code is 1 when GetBaseModule finds the id. It is 2 when only
            // GetBillModule finds it, and -1 when neither does.
            data.Add("isbase",1);
            if(module==null)
            {
                module = GetBillModule(moduleId, "");
                data["isbase"] = 2;
            }
            if (module == null)
                data["isbase"] = -1;
            response.data = data;
            response.success = true;
            return response;
        }


        public BaseResponse ConvertDllName(string dllName)
        {
            var response = new BaseResponse();
            var data = new Hashtable();
            bool isUrl;
            // The fixed 1 is passed as the type argument, and the isUrl flag is ignored, so only
            // the converted name is returned.
            var moduleName = SystemMenu.ConvertToModuleName(dllName, 1, out isUrl);
            data.Add("moduleName", moduleName);
            response.data = data;
            response.success = true;
            return response;
        }
        /// <summary>
        /// cardId目前用的两个，到时可以用其他数字来隔开多个卡片常用菜单
        /// </summary>
        /// <param name="cardId"></param>
        /// <returns></returns>
        public IList GetDeskTopCommonUse(int cardId)
        {
            var dtresult =dataImpl.GetDeskTopCommonUse(cardId, user.UserId);
            // With cardId -99 the permission check is bypassed and every row is returned. For any
            // other card, a row is kept only when its menuid passes PublicUtil.CheckPurview.
            var listresult = dtresult.AsEnumerable().Where(row => (
                cardId == -99 || !string.IsNullOrEmpty(
                    PublicUtil.CheckPurview(user,user.PurviewStr, row["menuid"]?.ToString() ?? "")
                )
            )).Select(row =>
            {
                bool isUrl;
                return new
                {
                    dllfilename = row["dllfilename"],
                    isNewWindow = (row["href"] + "") != "#",
                    href = (row["href"] + "") == "#" ? "#"
                        : (row["href"] + "").IndexOf("http") > -1 ? row["href"] : "http://" + row["href"],
                    text = row["text"],
                    dllcoid = row["dllcoid"],
                    dlltype = row["dlltype"],
                    menuid = row["menuid"],
                    serverId = DataTableUtil.Get(row,"serverId"),
                    needcount = StructUtil.ToBoolean(row["needcount"]),
                    moduleName = SystemMenu.ConvertToModuleName(row["dllfilename"]?.ToString() ?? "", StructUtil.ToInt32(row["dlltype"]),out isUrl)
                };
            }).ToList();
            return listresult;
        }

        /// <summary>
        /// cardId目前用的两个，到时可以用其他数字来隔开多个卡片常用菜单
        /// </summary>
        /// <param name="cardId"></param>
        /// <param name="adds"></param>
        /// <param name="dels"></param>
        /// <returns></returns>
        public virtual BaseResponse UpdCommonUse(int cardId, string adds, string dels)
        {
            var response = new BaseResponse();

            // When both lists are null or empty, a fresh BaseResponse is returned and the database
            // is never touched.
            if (string.IsNullOrEmpty(adds) && string.IsNullOrEmpty(dels))
            {
                return new BaseResponse();
            }

            var sb = new StringBuilder();
            //添加
            foreach (var add in (adds ?? "").Split(','))
            {
                if (string.IsNullOrEmpty(add))
                {
                    continue;
                }
                // Format slots are {0} user id, {1} menu id and {2} card id. A row is copied from
                // p_formmenuconfigtab only if it has urlparams, a dll file name, targetmode null,
                // 0, 2 or 3, and useFlag 1 or null, so an id with no qualifying row inserts
                // nothing.
                sb.AppendFormat(@"insert into P_MessageToolLinkDllTab (cardId,EmployeeID,LMenuid,Lsubsysid,ObjDll,DllShowCaption,GroupTagid,ItemTagid,LinkModeTag) 
                                    select '{2}', '{0}','{1}',m.subsysid,m.dllfilename,m.menucaption,'2','999','1' from p_formmenuconfigtab m where menuid = '{1}' 
                                    and isnull(m.urlparams,'')<>'' and (ISNULL(m.dllfilename1,'')<>'' or ISNULL(m.dllfilename,'')<>'') and (isnull(m.targetmode,0)=0 or m.targetmode=3 or m.targetmode=2) and isnull(m.useFlag,1)=1 ",
                    PurviewSqlValue(user.UserId), add.Replace("'", "''"),cardId);
            }
            //移除
            foreach (var del in (dels ?? "").Split(','))
            {
                if (string.IsNullOrEmpty(del))
                {
                    continue;
                }
                // Deletes are appended after all inserts in one batch, so a menu id listed in both
                // adds and dels ends up removed.
                sb.AppendFormat(
                    "delete from P_MessageToolLinkDllTab where LMenuid='{1}' and employeeid='{0}' and cardId='{2}'",
                    PurviewSqlValue(user.UserId), del.Replace("'", "''"),cardId);
            }
            // If every entry was empty, for example adds = "," and dels = null, nothing executes
            // and success stays false.
            if (sb.Length == 0)
                return response;
            response.success = true;
            // data holds ExecuteNonQuery's result for the whole batch, and other holds the card's
            // list re-read after the change.
            response.data = dbOperator.ExecuteNonQuery(sb.ToString());
            response.other = GetDeskTopCommonUse( cardId);

            return response;
        }

        private static string PurviewSqlValue(object value)
        {
            // A null value becomes "" through the concatenation, and single quotes are doubled so
            // the value fits inside a SQL string literal.
            return (value + "").Replace("'", "''");
        }

        /// <summary>
        /// 里程碑事件列表
        /// </summary>
        /// <returns></returns>
        public BaseResponse GetTimeEvent()
        {
            var response = new BaseResponse();
            try
            {
                // Any exception from this query lands in the catch. The catch still sets success
                // to true, but sets data to false and adds a message naming the table.
                var dt = dbOperator.ExecuteDataTable("select * from P_SystemDevHisTab");
                response.data = dt;
                response.success = true;
                return response;
            }
            catch (System.Exception)
            {
                response.success = true;
                response.data = false;
                response.msg = "数据库中无【里程碑事件】表P_SystemDevHisTab";
                return response;
            }
            
        }
    }
}
