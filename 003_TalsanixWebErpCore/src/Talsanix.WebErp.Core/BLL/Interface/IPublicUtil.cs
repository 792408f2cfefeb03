/*
 * Declares shared helpers for module pages. It builds form field controls from table rows,
 * resolves query SQL against record, left-record and parameter values, and reorders fields. It
 * also evaluates default-value and condition expressions and checks menu permissions. It extends
 * IBase and exposes a settable language property.
 */
using Talsanix.Web.Core.BLL.Interface;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Talsanix.WebErp.Core.BLL.Interface
{
    public interface IPublicUtil : IBase
    {
        String language { get; set; }

        #region 页面组件

        /// <summary>
        /// 创建表单控件
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="module"></param>
        /// <param name="order"></param>
        /// <param name="formKey">为了字段继承和删除，同表时控件的ID不能一样</param>
        /// <returns></returns>
        IList<Field> CreateControl(DataTable tab, Module module, bool order = true, string formKey = "");

        /// <summary>
        /// 创建表单控件
        /// </summary>
        /// <param name="row"></param>
        /// <param name="module"></param>
        /// <param name="createEditor"></param>
        /// <returns></returns>
        Field CreateControl(DataRow row, Module module, bool createEditor = false);

        /// <summary>
        /// All flags default to false; record is any IDictionary, while leftRecord and pams must be
        /// Hashtable.
        /// </summary>
        string DealQuerySql(string querySql, IDictionary record, Hashtable leftRecord, Hashtable pams, string keyField, string keyValue, bool precise = false, bool readOnly = false, bool convertStr = false, bool doNotSpelling = false);

        #endregion

        #region 字段排序规则


        /// <summary>
        /// 对字段列表进行重新排序
        /// </summary>
        /// <param name="list"></param>
        void OrderTabFiels(ref IList<Field> list);

        #endregion


        #region 值表达式

        /// <summary>
        /// Overload that resolves from a Module; the next takes a row and left record; pmType
        /// defaults to PmType.Global.
        /// </summary>
        string GetDefaultValue(string defaultValue, Module module, PmType pmType = PmType.Global);
        string GetDefaultValue(string defaultValue, object row, Hashtable leftRecord, PmType pmType = PmType.Global);
        string GetTreeSpecNo(string tableName, string fieldName, string valueField, string treeSql, string parentNo, Type fieldType = null, int batchIndex = 0);
        object EvalCond(string cond, object row, Hashtable leftRecord);
        /// <summary>
        /// module defaults to null.
        /// </summary>
        object EvalCond(string cond, Module module = null);

        /// <summary>
        /// Returns object and reports isvaleqkey through an out parameter.
        /// </summary>
        object GetGridColumnEditType(RowColumn gridcolumn, DataRow dr, Module module, out bool isvaleqkey);
        #endregion

        #region 权限

        /// <summary>
        /// 检查权限是否通过
        /// </summary>
        /// <param name="kcPurview"></param>
        /// <param name="menuid"></param>
        /// <returns></returns>
        String CheckPurview(string kcPurview, string menuid);



        #endregion

    }
}
