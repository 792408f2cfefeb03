/*
 * Builds form controls for ERP modules from configuration rows. It also resolves default-value
 * expressions, builds lookup SQL for combo boxes and checks comma-separated menu permission
 * strings. CreateControl(DataTable) sends each row through CreateControl(DataRow), which picks a
 * control class by ControlType and fills its default through GetDefaultValue or GetTreeSpecNo.
 * Combo boxes are then configured by SetBoxPro and SetBoxStore, and SetBoxStore preloads data
 * through DealQuerySql, which uses buildKVWhere for each filter condition. Everything runs against
 * the inherited dbOperator, dataImpl, user, WindowsDirver and AppDomain. A module's Updrow,
 * LeftRecord and PopPms are the parameter sources for placeholder substitution.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Log;
using Talsanix.WebErp.Core.Util;
using Talsanix.Web.Core.BLL;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;

using Talsanix.WebErp.Core.BLL.Impl.ADO;


using System.Text.RegularExpressions;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    /// <summary>
    /// Implements IPublicUtil on top of OptBaseImpl, so every query goes through the inherited
    /// database operator and the current user.
    /// </summary>
    public class PublicUtilImpl : OptBaseImpl, IPublicUtil
    {
        /// <summary>
        /// Allows only word characters, dots, square brackets and commas, with whitespace only at
        /// the two ends. So "a.code,[name]" passes but "a.code, name" (inner space) or "code;x"
        /// fails, and buildKVWhere turns any failing field into the condition "1=0".
        /// </summary>
        private static readonly Regex SafeSqlFieldListReg = new Regex(@"^\s*[\w\.\[\],]+\s*$", RegexOptions.Compiled);

        /// <summary>
        /// On this class the util property yields null instead of another IPublicUtil instance.
        /// </summary>
        public override IPublicUtil util
        {
            get
            {
                return null;
            }
        }
        /// <summary>
        /// Explicit interface implementation that reads and writes the language held by the base
        /// class.
        /// </summary>
        string IPublicUtil.language
        {
            get
            {
                return base.language;
            }
            set
            {
                base.language = value;
            }
        }
        /// <summary>
        /// 当前使用的数据库操作器
        /// </summary>
        public Talsanix.Data.ADO.Abstract.AdsOperater GetOperater()
        {
            // Hands out the inherited dbOperator, so callers run statements on the same operator
            // this instance uses.
            return dbOperator;
        }
        /// <summary>
        /// 是否手机端的请求
        /// </summary>
        private bool IsPhone => !WindowsDirver;
        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null becomes an empty string.
        /// </summary>
        private string EscapeSqlLiteral(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
        /// <summary>
        /// Expects items already joined with the three-character separator ',' but without the
        /// outer quotes. It splits on that separator, escapes each item and rejoins, e.g. a','b'c
        /// gives a','b''c.
        /// </summary>
        private string EscapeSqlInValues(string value)
        {
            var values = (value ?? "").Split(new[] { "','" }, StringSplitOptions.None);
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = EscapeSqlLiteral(values[i]);
            }
            return string.Join("','", values);
        }
        #region 获取默认值
        /// <summary>
        /// 计算默认值
        /// </summary>
        /// <param name="defaultValue"></param>
        /// <param name="module">带默认值参数的模块</param>
        /// <param name="pmType">是否携带注入sql语句参数</param>
        /// <returns></returns>
        public string GetDefaultValue(string defaultValue, Module module, PmType pmType = PmType.ReqestPm)
        {
            // Prefers the row being edited (Updrow) and falls back to LeftRecord. LeftRecord is
            // also passed on separately as the parameter record.
            object row = null;
            if (module != null) {
                if (module.Updrow != null) {
                    row = module.Updrow;
                } else {
                    row = module.LeftRecord;
                }
            }
            // A null module gives a null row and a null parameter record, so only user-based
            // parameters can be filled.
            return GetDefaultValue(defaultValue, row, module?.LeftRecord, pmType);
        }
        /// <summary>
        /// 计算默认值
        /// </summary>
        /// <param name="defaultValue"></param>
        /// <param name="row">当前行</param>
        /// <param name="leftRecord">参数记录</param>
        /// <param name="pmType">是否携带注入sql语句参数</param>
        /// <returns></returns>
        public string GetDefaultValue(string defaultValue, object row, Hashtable leftRecord, PmType pmType = PmType.ReqestPm)
        {
            // Null or empty input is returned unchanged, so callers may get null back.
            if (string.IsNullOrEmpty(defaultValue)) 
                return defaultValue;
            // Only leading line breaks are removed, so an expression stored on a new line in
            // configuration still matches the prefixes tested below.
            defaultValue = defaultValue.TrimStart('\r', '\n'); 
            // Case-sensitive whole-string match: only the exact text guid yields a fresh GUID.
            if ("guid".Equals(defaultValue)) //直接返回guid
            {
                return Guid.NewGuid().ToString();
            }

            // A leading @ marks a scalar SQL query whose first column of the first row becomes the
            // value.
            if (defaultValue.StartsWith("@"))//@开始的从数据库直接获取数据
            {
                // This one query is answered from the web process clock instead of the database.
                // It is compared after ToLower and Trim, so "@SELECT GETDATE()" matches but a
                // version with extra inner spaces does not.
                if (defaultValue.ToLower().Trim().Equals("@select getdate()")) {
                    return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                // Whatever pmType the caller passed, @ queries always have their parameters filled
                // in ReqestPm mode.
                pmType = PmType.ReqestPm;
                // The row type decides which substitution helper fills the {…} placeholders:
                // DataRow columns, dictionary keys, or no row at all.
                if (row is DataRow) {
                    defaultValue = PublicUtil.ReqSqlPmsByRow((DataRow)row, leftRecord, defaultValue, pmType, user);
                } else if (row is IDictionary) {
                    defaultValue = PublicUtil.ReqSqlPms((IDictionary)row, leftRecord, defaultValue, pmType, user);
                } else {
                    defaultValue = PublicUtil.ReqSqlPms(null, leftRecord, defaultValue, pmType, user);
                }
                // Every @ in the text is removed, not only the prefix, so the statement that runs
                // cannot contain @ characters of its own.
                var val = this.dbOperator.ExecuteScalar(defaultValue.Replace("@", ""), true);
                // A DateTime at exactly midnight loses its time part and comes back as yyyy-MM-dd
                // only; other times keep the full yyyy-MM-dd HH:mm:ss form.
                if (val is DateTime dateTime) {
                    return dateTime.ToString("yyyy-MM-dd HH:mm:ss").Replace(" 00:00:00", "");
                }
                // Convert.ToString turns a null or DBNull result into an empty string.
                return Convert.ToString(val) ?? "";
            }
            else
            {
                // ToLower applies to the whole expression here, so once {parentkey} appears, the
                // remaining text is also lowercased.
                if (defaultValue.ToLower().IndexOf("{parentkey}", StringComparison.Ordinal) > -1)
                {
                    defaultValue = defaultValue.ToLower().Replace("{parentkey}", "");
                }
                // {parent.key} is rewritten to {parent.speciesno}, again lowercasing the whole
                // expression.
                if (defaultValue.ToLower().IndexOf("{parent.key}", StringComparison.Ordinal) > -1)
                {
                    defaultValue = defaultValue.ToLower().Replace("{parent.key}", "{parent.speciesno}");
                }
                // {# is shorthand for {parent., e.g. {#code} becomes {parent.code} before
                // substitution.
                defaultValue = defaultValue.Replace("{#", "{parent.");
                // Unlike the @ branch, this branch fills placeholders with the caller's pmType.
                if (row is DataRow)
                {
                    defaultValue = PublicUtil.ReqSqlPmsByRow((DataRow)row, leftRecord, defaultValue, pmType, user);
                }
                else if (row is IDictionary)
                {
                    defaultValue = PublicUtil.ReqSqlPms((IDictionary)row, leftRecord, defaultValue, pmType, user);
                }
                else
                {
                    defaultValue = PublicUtil.ReqSqlPms(null, leftRecord, defaultValue, pmType, user);
                }
                // The ! prefix is tested after substitution and becomes an exec call. For example
                // !proc(1,2) drops the !, turns ( into a space and drops ), giving exec proc 1,2.
                if (defaultValue.StartsWith("!"))//!开始的从数据库过程获取数据   
                {
                    defaultValue = "exec " + defaultValue.Replace("!", "").Replace("(", " ").Replace(")", "");
                    var val = this.dbOperator.ExecuteScalar(defaultValue, true);
                    if (val is DateTime dateTime) {
                        return dateTime.ToString("yyyy-MM-dd HH:mm:ss").Replace(" 00:00:00", "");
                    }
                    return Convert.ToString(val) ?? "";
                }
                else
                    return defaultValue;
            }
        }
        /// <summary>
        /// Resolves the condition text through GetDefaultValue and evaluates it.
        /// PublicUtil.SqlToCode converts the SQL-style text, and PublicUtil.EvalCond evaluates it
        /// with a callback that passes the resolved text to dataImpl.EvalCond.
        /// </summary>
        public object EvalCond(string cond, object row, Hashtable leftRecord)
        {
            string _cond = this.GetDefaultValue(cond, row, leftRecord, PmType.ReqestPm);
            // An @ or ! condition whose query returned nothing yields an empty string instead of
            // being evaluated.
            if ((cond.StartsWith("@") || cond.StartsWith("!")) && string.IsNullOrEmpty(_cond))
                return "";
            var condCode = PublicUtil.SqlToCode(_cond);
            return PublicUtil.EvalCond(condCode, (input, e) => this.dataImpl.EvalCond(_cond), true);
        }
        /// <summary>
        /// Module-based variant. It fills placeholders in BothPm mode, and @ or ! results are read
        /// as a boolean directly.
        /// </summary>
        public object EvalCond(string cond, Module module = null)
        {
            string _cond = this.GetDefaultValue(cond, module, PmType.BothPm);
            // A { left after substitution means a parameter could not be filled, so the partly
            // resolved text is returned rather than evaluated.
            if (_cond.IndexOf("{", StringComparison.Ordinal) > -1)
                return _cond;
            if (cond.StartsWith("@") || cond.StartsWith("!")) {
                return StructUtil.ToBoolean( _cond);
            }
            else {
                var condCode = PublicUtil.SqlToCode(_cond);
                return PublicUtil.EvalCond(condCode, (input, e) => this.dataImpl.EvalCond(_cond), true);
            }
        }
        /// <summary>
        /// 获取未被占用的特殊编码
        /// </summary>
        /// <param name="tabName"></param>
        /// <param name="fieldName">取最大编码的字段</param>
        /// <param name="valueField">查询后组装的Sql的代码值</param>
        /// <param name="treeSql"></param>
        /// <param name="parentNo"></param>
        /// <param name="batchIndex">批量添加时的偏移量</param>
        /// <returns></returns>
        public string GetTreeSpecNo(string tabName, string fieldName,string valueField,string treeSql,string parentNo, Type fieldType = null, int batchIndex = 0)
        {
            // If the tree query does not mention the table (case-insensitive), the parent number
            // is returned unchanged. A null table name becomes an empty string, which IndexOf
            // always finds, so processing continues.
            if (treeSql.ToLower().IndexOf((tabName ?? "").ToLower(), StringComparison.Ordinal) < 0) {
                return parentNo;
            }
            
            // The column type is looked up only when the caller did not supply it.
            if (fieldType == null) {
                fieldType = this.dataImpl.GetTableColumnType(tabName, fieldName);
            }
            // Value-type columns such as numbers get no generated code; the parent number is
            // returned as is.
            if (fieldType != null && fieldType.IsValueType) {
                return parentNo;
            }
            // Without a value field or a tree query there is no code to generate, so an empty
            // string is returned.
            if (string.IsNullOrEmpty(valueField) || string.IsNullOrEmpty(treeSql))
                return "";
            string specNo = "";
            // Continues only when parentNo holds nothing but digits, dots and hyphens, since it is
            // placed straight into the LIKE pattern below. An empty parentNo also passes.
            if (
                new Regex(@"[^\d\.\-]").Replace(parentNo, "") == parentNo) //parentKey不包含特殊字符才进行处理;
            {
                //构建sql
                var filedSqlStr = new SqlAnalyzer(treeSql).BuildTopText(null, "");
                // Takes the highest code that is parentNo plus exactly two characters (two _
                // wildcards) and adds one. The bigint cast drops leading zeros: with parentNo 01
                // and a max of 0107, the query returns 108.
                treeSql = $"select max(cast({valueField} as bigint))+1 from ({filedSqlStr})temp where {valueField} like '{parentNo}__'";
                // Runs in ReqestPm mode with no row or parameter record, so only user-based
                // placeholders can be filled.
                specNo = this.dbOperator.ExecuteScalar(PublicUtil.ReqSqlPms(null, null, treeSql, PmType.ReqestPm, user), true)?.ToString() ?? "";
                // The serial width grows with the parent's leading zeros: 2 by default, 3 when
                // parentNo starts with 00, and 4 when it starts with 000.
                var serialNoLen = 2;
                if (!string.IsNullOrEmpty(parentNo))
                {
                    if (parentNo.StartsWith("000"))
                    {
                        serialNoLen = 4;
                    }
                    else if (parentNo.StartsWith("00"))
                    {
                        serialNoLen = 3;
                    }
                }
                // Builds serialNoLen minus one zeros: 2 gives "0", 3 gives "00", 4 gives "000".
                string frontPartStr = "0000".Substring(0, serialNoLen - 1);
                // With no existing child the first code is parentNo, zeros, then 1, e.g. 01 gives
                // 0101. Otherwise the zeros are put back in front of the query result, e.g. 108
                // becomes 0108.
                if (string.IsNullOrEmpty(specNo))
                {
                    specNo = parentNo + frontPartStr + "1";
                }
                else
                    specNo = frontPartStr + specNo;
                // For batch inserts the numeric value is offset and the zeros re-added, e.g. 0108
                // with batchIndex 2 becomes 0110.
                if (batchIndex > 0)
                {
                    specNo = $"{frontPartStr}{StructUtil.ToInt64(specNo) + batchIndex}";
                }

                return specNo;
            }

            // A parentNo containing other characters is returned unchanged as the default.
            return parentNo;
        }
        #endregion
      
        #region 创建控件

        /// <summary>
        /// 创建分组控件
        /// </summary>
        /// <param name="formKey"></param>
        /// <param name="controls"></param>
        /// <returns></returns>
        public IList<Field> AddGroupControl(string formKey, IList<Field> controls)
        {
            // Each group row for the form key becomes a FieldSet. All group sets are placed before
            // the ordinary controls; with no groups the input list is returned as is.
            DataTable gt = this.dataImpl.GetFieldGroup(formKey);
            if (gt.Rows.Count > 0) {
                var newControls = new List<Field>();
                foreach (DataRow row in gt.Rows)
                {
                    var fieldSet = new FieldSet(row, this){xtype = "fieldset"};
                    newControls.Add(fieldSet);
                }
                newControls.AddRange(controls);
                return newControls;
            }
            return controls;
        }
        /// <summary>
        /// 根据配置表创建控件集合
        /// </summary>
        /// <param name="tab">[i]需要创建控件页面的dataTable</param>
        /// <param name="module">[i]顶级模块</param>
        /// <param name="order">[i]是否生成多行控件位置</param>
        /// <param name="formKey">[i]分组所用的表单键</param>
        /// <returns>通过formKey获取的多列布局</returns>
        public IList<Field> CreateControl(DataTable tab, Module module, bool order = true, string formKey = "")
        {
            // A null or empty configuration table yields null, not an empty list.
            if (tab == null || tab.Rows.Count <= 0) return null;
                
            // datas maps field names to their initial values and is the record the enable
            // conditions are evaluated against. For duplicate names the later field's value wins.
            var datas = new Hashtable();
            var enabalCondField = new List<Field>();
            // Builds each field with the row-level CreateControl and remembers the fields that
            // carry an enable condition.
            IList<Field> coms = tab.AsEnumerable().Select(row =>
            {
                var field = this.CreateControl(row, module);
                datas[field.name] = field.value;
                if (!string.IsNullOrEmpty(field.EnableCond))
                {
                    enabalCondField.Add(field);
                }

                return field;
            }).ToList();
            // LeftRecord entries are copied after the field values, so module parameters override
            // field defaults with the same name.
            if (module != null)
            {
                if (module.LeftRecord != null)
                {
                    foreach (string key in module.LeftRecord.Keys)
                    {
                        datas[key] = module.LeftRecord[key];
                    }
                }
            }

            // Each EnableCond result is inverted: a true condition leaves the field usable.
            // CondEnableType 1 hides the field; any other type disables it and records the same
            // flag in enableDisValue.
            if (enabalCondField.Count > 0) {
                foreach (var field in enabalCondField)
                {
                    bool val = !StructUtil.ToBoolean(this.EvalCond(field.EnableCond, datas, null));
                    if (field.CondEnableType == 1) {
                        field.hidden = val;
                    } else {
                        field.disabled = val;
                        field.enableDisValue = val;
                    }
                }
            }

            // Collects every field name used by more than one control. The type test accepts Field
            // and all its subclasses.
            List<List<Field>> conditionMultiCons = (from groups in coms
                where groups.GetType() == typeof(Field) ||
                      groups.GetType().IsSubclassOf(typeof(Field))
                group groups by groups.name
                into nameGroup
                where nameGroup.Count() > 1
                select nameGroup.ToList()).ToList();
            // For each duplicated name, keeps the first visible control, or the first control when
            // all are hidden, and removes the others. For example, with a hidden a followed by a
            // visible a, only the second stays.
            foreach (List<Field> multiCon in conditionMultiCons)
            {
                int i = 0;
                var condition_com_mult = multiCon.Where(_com => (_com.hidden == false)).FirstOrDefault();
                    
                foreach (var com in multiCon)
                {
                    if (condition_com_mult == null ? i > 0 : com != condition_com_mult) {
                        coms.Remove(com);
                    }
                    i++;
                }
            }
            // A field's linknames lists the ComboBoxes whose DataSource contains that field's
            // {name} placeholder, ignoring case. These are the combos that depend on the field's
            // value. Only controls whose exact type is ComboBox count.
            coms = coms.Select(com =>
            {
                com.linknames = (from _com in coms

                    where (_com.GetType() == typeof(ComboBox)) &&
                          (((ComboBox) _com).DataSource).IndexOf("{" + string.Format("{0}", com.name) + "}",
                              StringComparison.OrdinalIgnoreCase) > -1
                    select ((ComboBox) _com).name).ToArray();
                return com;
            }).ToList();
                
            // Grouping needs a module. An empty formKey falls back to the module's Fromkey.
            if (module != null)
            {
                formKey = string.IsNullOrEmpty(formKey)?module.Fromkey: formKey;
                coms = AddGroupControl(formKey, coms);
            }

            // Hidden controls all get tabIndex equal to the full control count (fieldsets
            // included), which places them past every visible control.
            var list = coms.Where(com => com is Hidden).Select(com =>
            {
                com.tabIndex = coms.Count;
                return com;
            }).ToList();
            // Only non-hidden controls take part in tab ordering, and sorting is skipped for phone
            // requests.
            IList<Field> orderList = coms.Where(com => !(com is Hidden)).ToList();
            //如果有order则进行排序
            if (order && !this.IsPhone)
            {
                this.OrderTabFiels(ref orderList);
            }
            //给当前列赋tabIndex
            for (int i = 0; i < orderList.Count; i++)
            {
                // After optional sorting, visible controls get tabIndex 0, 1, 2… in list order.
                orderList[i].tabIndex = i;
            }
            // The returned list holds the hidden controls first, then the visible ones in tab
            // order.
            list.AddRange(orderList);
            coms = list;
            return coms;
        }
        /// <summary>
        /// 对tab页控件的Tab位置排序
        /// </summary>
        /// <param name="list">控件集合</param>
        public void OrderTabFiels(ref IList<Field> list)
        {
            // Selection sort driven by Field's > operator. Each pass finds the element that
            // compares greatest among the rest and swaps it into position i, so the list ends in
            // descending order. The list is changed in place.
            int len = list.Count; //求数列的长度
            for (int i = 0; i < len - 1; i++)
            {
                Field temp = list[i];
                Field exe = temp;
                Field newChose = exe;
                int chose = i; //序列的开始位置
                for (int j = i + 1; j < len; j++)
                {
                    Field com = list[j];
                    if (com == null)
                        continue;
                    // The comparison is strict, so among equal elements the earliest one found is
                    // kept.
                    if (com > exe)
                    {
                        chose = j;
                        exe = com;
                    }
                }

                if (chose != i)
                {
                    list[chose] = temp;
                    list[i] = exe;
                }
            }
        }
        /// <summary>
        /// 创建控件
        /// </summary>
        /// <param name="row">编辑器类型数据</param>
        /// <param name="module"></param>
        /// <param name="createEditor">额外的editor属性</param>
        /// <returns></returns>
        public Talsanix.WebErp.Core.Entities.Control.Field CreateControl(DataRow row, Module module,
            bool createEditor = false)
        {
            Field field = new Field(row);
            var disabled2 = StructUtil.ToBoolean(DataTableUtil.GetRowVal(row, "Disabled2", false));
            Field result;
            // pmDic starts as the module's LeftRecord Hashtable itself, not a copy. Merging PopPms
            // into it below therefore overwrites LeftRecord entries for later calls as well.
            var pmDic = module?.LeftRecord;
            var parentModule = module?.ParentModule;

            if (module?.PopPms != null)
            {
                if (pmDic == null)
                {
                    pmDic = module.PopPms;
                }
                else if (pmDic != module.PopPms)
                {
                    foreach (DictionaryEntry de in module.PopPms)
                    {
                        pmDic[de.Key] = de.Value;
                    }
                }
            }

            // A FieldType value that does not parse into ControlType leaves ctype at the enum's
            // zero value.
            object obj = DataTableUtil.GetRowVal(row, "FieldType", 0);
            string ftype = obj.ToString();
            ControlType ctype = new ControlType();
            Enum.TryParse(ftype, out ctype);
            // The dataformat column falls back to a per-type format when empty. The date branch
            // below also treats "0" as missing, which is what the default of 0 produces.
            var format = ((object) DataTableUtil.GetRowVal(row, "dataformat", 0)).ToString();
            if (string.IsNullOrEmpty(format))
            {
                format = PublicUtil.GetFormatByCType(ctype);
            }

            switch (ctype)
            {
                // Every lookup-style type becomes a ComboBox configured by SetBoxPro. With no
                // DataSource, or with neither a display nor a value field, it becomes a plain
                // TextField.
                case ControlType.LabComboxValue:
                case ControlType.LabComboxText:
                case ControlType.LabAutoCompleteValue:
                case ControlType.LabAutoCompleteText:
                case ControlType.LabMultiSelectValue:
                case ControlType.LabMultiSelectText:
                case ControlType.LabAutoCompleteValueParam:
                case ControlType.LabAutoCompleteTextParam:
                case ControlType.LabCheckComboxValue:
                case ControlType.LabCheckComboxText:
                case ControlType.LabCheckAutoSeacherValue:
                case ControlType.LabCheckAutoSeacherText:
                case ControlType.LabMultiSelectValueParam:
                case ControlType.LabMultiSelectTextParam:
                case ControlType.LabComboxValueParam:
                case ControlType.LabComboxTextParam:
                case ControlType.LabSmartQueryReturnID:
                case ControlType.LabSmartQueryReturnName:
                case ControlType.LabSmartQueryReturnIDWithParam:
                case ControlType.LabSmartQueryReturnNameWithParam:
                case ControlType.LabModuleSelectValues:
                case ControlType.LabModuleMultiSelectValues:
                case ControlType.LabWinBtnsValue:
                case ControlType.LabWinBtnsText:
                case ControlType.LabWinMultiBtnsValue:
                case ControlType.LabWinMultiBtnsText:
                case ControlType.LabRadioGroupValue:
                case ControlType.LabRadioGroupText:
                case ControlType.LabWinGridValue:
                case ControlType.LabWinGridText:
                case ControlType.LabWinMultiGridValue:
                case ControlType.LabWinMultiGridText:
                case ControlType.LabComboxModuleValueParam:
                case ControlType.LabComboxModuleTextParam:
                case ControlType.LabComTreeboxValue:
                case ControlType.LabComTreeboxText:
                case ControlType.LabComTreeboxValueParam:
                case ControlType.LabComTreeboxTextParam:
                case ControlType.LabComTreeboxLeafValue:
                case ControlType.LabComTreeboxLeafText:
                case ControlType.LabComTreeboxLeafValueParam:
                case ControlType.LabComTreeboxLeafTextParam:
                case ControlType.LabComStarValueParam:
                case ControlType.LabComStarTextParam:
                case ControlType.CheckboxGroupValue:
                case ControlType.CheckboxGroupText:
                case ControlType.LabMultiComTreeboxLeafValue:
                case ControlType.LabMultiComTreeboxLeafText:
                case ControlType.LabMultiComTreeboxLeafValueParam:
                case ControlType.LabMultiComTreeboxLeafTextParam:
                case ControlType.LabMultiComTreeboxValue:
                case ControlType.LabMultiComTreeboxText:
                case ControlType.LabMultiComTreeboxValueParam:
                case ControlType.LabMultiComTreeboxTextParam:
                case ControlType.LabModuleMultiSelectValue:
                case ControlType.LabModuleMultiSelectText:
                case ControlType.LabModuleSelectValue:
                case ControlType.LabModuleSelectText:
                case ControlType.LabModuleSelectValueExtend:
                case ControlType.LabAutoCompleteValueExtend:
                {
                    ComboBox _myControl = new ComboBox(row);
                    if (string.IsNullOrEmpty(_myControl.DataSource) ||
                        (string.IsNullOrEmpty(_myControl.displayField) && string.IsNullOrEmpty(_myControl.valueField)))
                    {
                        result = new TextField(row);
                    }
                    else
                    {
                        _myControl.PopPms = module?.PopPms;
                        result = SetBoxPro(_myControl, row, ctype, module);
                    }
                }
                    break;
                   
                // When WindowsDirver is false, the tree type is built like the lookup types but
                // becomes Hidden instead of TextField when its data source is incomplete.
                case ControlType.LabTreeType:
                {
                    if (!this.WindowsDirver) { //windows端才需要
                        ComboBox _myControl = new ComboBox(row);
                        if (string.IsNullOrEmpty(_myControl.DataSource) ||
                            (string.IsNullOrEmpty(_myControl.displayField) && string.IsNullOrEmpty(_myControl.valueField)))
                        {
                            result = new Hidden(row);
                        }
                        else
                        {
                            _myControl.PopPms = module?.PopPms;
                            result = SetBoxPro(_myControl, row, ctype, module);
                        }
                    } else {
                        //需要返回0的Hidden类型 手机端必须
                        result = new Hidden(row);
                        // When WindowsDirver is true the result is Hidden, and becomes a TextField
                        // only when DataSource contains the exact text 0 _hidden.
                        if( result.DataSource.IndexOf( "0 _hidden" ) >-1 )
                            result = new TextField(row);  
                        //H5端作特殊处理，原返回Hidden类型
                        //处理结果：如果含参数dataSource = "0&nbsp; _hidden", 则使用TextField，如果不包含，使用Hidden类型
                    }
                    
                }
                    break;
                // Date and time types become DateField, using the per-type format when dataformat
                // is empty or "0".
                case ControlType.LabDate:
                case ControlType.LabCheckDateEx:
                case ControlType.LabDateTime:
                case ControlType.LabDateTimeShort:
                case ControlType.LabCheckDateTimeShort:
                case ControlType.LabTime:
                case ControlType.LabCheckTime:
                case ControlType.LabShortTime:
                case ControlType.LabCheckShortTime:
                case ControlType.LabYearTime:
                {
                    if (format == "0" || string.IsNullOrEmpty(format))
                    {
                        format = PublicUtil.GetFormatByCType(ctype);
                    }
                    result = new DateField(row) {format = format};
                }
                    break;
                case ControlType.LabPassword:
                {
                    result = new TextField(row) {type = "password"};
                }
                    break;
                // Integer and money types share NumberField.
                case ControlType.LabTextInt:
                case ControlType.LabMoney:
                {
                    result = new NumberField(row);
                }
                    break;
                case ControlType.LabMemoEdit:
                {
                    result = new TextField(row) {xtype = "triggertextarea"};
                }
                    break;
                case ControlType.LabRemark:
                {
                    result = new TextareaField(row) {autoHeight = true};
                }
                    break;
                    
                case ControlType.LabJointRemark:
                {
                    result = new TextareaField(row) {xtype = "jointTextAreaField"};
                }
                    break;
                case ControlType.LabRichEdit:
                {
                    result = new TextareaField(row) {xtype = "textareaEditor"};
                }
                    break;
                case ControlType.LabWWW:
                {
                    result = new LinkField(row);
                }
                    break;

                // For LabLink, valueField holds the link target and is copied into href.
                case ControlType.LabLink:
                {
                    var _myControl = new LinkField(row);
                    _myControl.href = _myControl.valueField;
                    result = _myControl;
                }
                    break; 
                // For LabModuleLink, valueField is used as handCode instead of href.
                case ControlType.LabModuleLink:
                {
                    var _myControl = new LinkField(row);
                    _myControl.handCode = _myControl.valueField;
                    result = _myControl;
                }
                    break;
                //地图控件 原 com.glyph = 'xf041';
                case ControlType.LabMap:
                {
                    {
                        // With a master table, an UpdateImpl sharing this dbOperator calls
                        // UpdateMapField for the field's name. The result is then rebuilt from the
                        // row, so only that database call carries over from this block.
                        result=new MapLocationField(row){glyph="xf041@FontAwesome"};

                        if(module !=null && !string.IsNullOrEmpty(module.MasterTable)){
                            var upDao=new UpdateImpl{dbOperator=this.dbOperator};
                            upDao.UpdateMapField(module.MasterTable,((MapLocationField)result).name );
                        }

                    }
                    result = new MapLocationField(row) { glyph = "xf041@FontAwesome" };
                }
                    break;


                    
                case ControlType.LabCheckBox:
                {
                    result = new Checkbox(row);
                }
                    break;
                // Both picture types produce the same upload field.
                case ControlType.LabPic:
                {
                    result = new ImageFiled(row) {xtype = "field.upload"};
                }
                    break;
                case ControlType.LabPicEx:
                {
                    result = new ImageFiled(row) {xtype = "field.upload"};
                }
                    break;
                case ControlType.LabCalcText:
                {
                    result = new Field(row) {xtype = "calculatorField"};
                }
                    break;
                case ControlType.LabVPhone:
                {
                    result = new Field(row) {xtype = "vphonefield"};
                }
                    break;
                case ControlType.LabPhone:
                {
                    result = new Field(row) {xtype = "field.phone"};
                }
                    break;
                case ControlType.LabOSacn:
                case ControlType.LabTSacn:
                {
                    result = new Field(row) {xtype = "scanfield"};
                }
                    break;
                case ControlType.LabSignature:
                {
                    result = new Field(row) {xtype = "signaturefield"};
                }
                    break;
                case ControlType.LabEleScale:
                {
                    result = new Field(row) {xtype = "eleScale"};
                }
                    break;
                // When DataSource starts with http or /, it becomes the store URL. A defaultsource
                // wrapped in braces names the data node, e.g. {rows} gives ApiDataNode rows.
                case ControlType.ApiLabText:
                {
                    result = new TextField(row){xtype="apifield"}; //字典控件
                    if (!string.IsNullOrEmpty(result.DataSource) && (result.DataSource.StartsWith("http") || result.DataSource.StartsWith("/")))
                    {
                        result.store = new DataStore { url = result.DataSource };
                        if (result.defaultsource.StartsWith("{") && result.defaultsource.EndsWith("}")) {
                            result.store.ApiDataNode = result.defaultsource.Trim("{}".ToCharArray());
                        }
                    }
                }
                    break;
                default:
                {
                    result = new TextField(row);
                }
                    break;
            }

            var _result = result;
            string defaultsource = _result.defaultsource;
            // A tree field with no defaultsource under a module with LeftRecord gets a generated
            // code. GetTreeSpecNo uses the parameter value under the control's valueField as the
            // parent number. Every other field resolves defaultsource with PmType.None.
            if (string.IsNullOrEmpty(defaultsource) && ctype == ControlType.LabTreeType 
                   && !string.IsNullOrEmpty(_result.DataSource) && module != null && module.LeftRecord != null)
            {
                _result.defaultval = this.GetTreeSpecNo(module.MasterTable, _result.name, _result.valueField,
                    _result.DataSource, pmDic[_result.valueField]?.ToString() ?? "");
            }
            else {
                _result.defaultval = this.GetDefaultValue(defaultsource, module,   PmType.None);
            }
            if (module != null) {
                // Popup size is copied only from BaseModule instances.
                if (module is Talsanix.WebErp.Core.Entities.BaseModule) {
                    _result.PopupHeight = ((Talsanix.WebErp.Core.Entities.BaseModule)module).PopupHeight;
                    _result.PopupWidth = ((Talsanix.WebErp.Core.Entities.BaseModule)module).PopupWidth;
                }

                _result.PopPms = module.PopPms;
                // When editing an existing row, SetDefaultVal takes the value from Updrow and
                // replaces the computed default.
                if (module.Updrow != null) {
                    _result.SetDefaultVal(module.Updrow);
                   

                    // A record without IdValue (a new one) whose row gave an empty value gets its
                    // default again, resolved against LeftRecord only.
                    if (string.IsNullOrEmpty(module.IdValue) 
                        && string.IsNullOrEmpty(_result.defaultval?.ToString() ?? "")) {
                        _result.defaultval = this.GetDefaultValue(defaultsource,
                            null, 
                            module?.LeftRecord, PmType.None);
                    }

                    // Relative image paths get the AppDomain prefix, with its trailing slash
                    // trimmed, for each comma-separated path. This applies when useDbAttc is on
                    // and this is not the default server, or when AppDomain is set at all (&&
                    // binds before ||). Values already holding http are left alone.
                    if (_result is ImageFiled
                        && !string.IsNullOrEmpty(_result.defaultval?.ToString() ?? "")
                        &&  (_result.defaultval?.ToString()??"").IndexOf("http")<0
                        && (StructUtil.ToBoolean( WebConfigUtil.Get("useDbAttc","")) && !this.dataImpl.IsDefaultServer
                            || !string.IsNullOrEmpty(AppDomain)) //不是主服务器或者指执行二级域名
                        ) {
                        var vals = (_result.defaultval?.ToString()??"").Split(',');
                        var nvals = new string[vals.Length];
                        for (int i = 0; i < vals.Length; i++) {
                            nvals[i] = AppDomain.TrimEnd('/') + vals[i];
                        }
                        _result.defaultval = string.Join(",", nvals);
                    }
                    // During an edit, a LabelColor expression is resolved against the edited row.
                    if (!string.IsNullOrEmpty(_result.LabelColor)) {
                        _result.LabelColor = this.GetDefaultValue(_result.LabelColor,  module, PmType.ReqestPm);
                    }
                } else if(!string.IsNullOrEmpty(_result.LabelColor)) {
                    // With no row to fill them, label colors that still contain a placeholder are
                    // cleared.
                    if (_result.LabelColor.IndexOf("{") > -1) {
                        _result.LabelColor = "";
                    }
                }
            }

            // The store is set after defaults are final because SetBoxStore reads the control's
            // defaultval to preload matching rows.
            if (result is ComboBox)
            {
                _result = SetBoxStore((ComboBox) _result, false, module);
            }

            // Types whose name contains LabCheck, except LabCheckBox itself, are wrapped in a
            // LabelCheckBox, e.g. LabCheckDateEx or LabCheckComboxValue.
            if (ctype.ToString().IndexOf("LabCheck", StringComparison.Ordinal) > -1 && ctype.ToString() != "LabCheckBox")
            {
                _result = new LabelCheckBox(row, _result);
            }

            return _result;
        }
        /// <summary>
        /// 设置下拉框的属性
        /// </summary>
        /// <param name="_myControl">控件的值对象</param>
        /// <param name="row">原始数据</param>
        /// <param name="ctype">控件类型</param>
        /// <param name="module"></param>
        private Field SetBoxPro(ComboBox _myControl, DataRow row, ControlType ctype, Module module)
        {
            // Behaviour comes from substrings of the enum name, and later checks overwrite earlier
            // xtype and pickxtype values. For example, LabWinGridText copies the display field
            // into the value field, then sets xtype WinCombobox and picker picker.GridPanel.
            var typeName = ctype.ToString();

            // Only the two Extend types read resultFields; a blank value becomes null.
            if (ctype == ControlType.LabModuleSelectValueExtend || ctype == ControlType.LabAutoCompleteValueExtend)
            {
                var resultFields = ((object) DataTableUtil.GetRowVal(row, "resultFields", ""))?.ToString() ?? "";
                _myControl.resultFields = string.IsNullOrWhiteSpace(resultFields) ? null : resultFields.Trim();
            }
            // Text and ReturnName variants store the display text as the value by making both
            // fields the same.
            if (typeName.IndexOf("Text", StringComparison.Ordinal) > -1
                || typeName.IndexOf("ReturnName", StringComparison.Ordinal) > -1)
            {
                _myControl.valueField = _myControl.displayField;
            }

            if (typeName.IndexOf("RadioGroup", StringComparison.Ordinal) > -1)
            {
                _myControl.xtype = "radiogroup";
            }
            else if (typeName.IndexOf("CheckboxGroup", StringComparison.Ordinal) > -1)
            {
                _myControl.xtype = "CheckboxGroup";
            }

            // AutoComplete and AutoSeacher types let the user type into the box.
            if (typeName.IndexOf("AutoComplete", StringComparison.Ordinal) > -1 ||
                typeName.IndexOf("AutoSeacher", StringComparison.Ordinal) > -1)
            {
                _myControl.editable = true;
            }

            // Any name containing Multi, e.g. LabWinMultiGridValue or LabModuleMultiSelectValue,
            // allows several selections.
            if (typeName.IndexOf("Multi", StringComparison.Ordinal) > -1)
            {
                _myControl.multiSelect = true;
            }

            // Param variants are marked as parameter boxes and are always editable.
            if (typeName.IndexOf("Param", StringComparison.Ordinal) > -1)
            {
                _myControl.parmbox = true;
                _myControl.editable = true;
            }

            // Module types use the module-select picker only when an AddModule is configured;
            // LabComboxModuleValueParam matches because its name contains Module.
            if (typeName.IndexOf("Module", StringComparison.Ordinal) > -1 && !string.IsNullOrEmpty(_myControl.AddModule))
            {
                _myControl.pickxtype = "Ywp.widget.ModuleSelect";
                _myControl.xtype = "WinCombobox";
            }

            if (typeName.IndexOf("Win", StringComparison.Ordinal) > -1)
            {
                _myControl.xtype = "WinCombobox";
                if (typeName.IndexOf("Grid", StringComparison.Ordinal) > -1)
                {
                    _myControl.pickxtype = "picker.GridPanel";
                }

                if (typeName.IndexOf("Btns", StringComparison.Ordinal) > -1)
                {
                    _myControl.pickxtype = "picker.Btns";
                }
            }
            if (typeName.IndexOf("Star", StringComparison.Ordinal) > -1)
            {
                _myControl.xtype = "Yw.form.field.Star";
            }

            // A tree picker is used when the type name contains Tree, including LabTreeType, or
            // when the data source mentions _parentid or " pid" (case-insensitive). Leaf types
            // allow only leaf nodes to be picked.
            if (typeName.IndexOf("Tree", StringComparison.Ordinal) > -1 || _myControl.DataSource.IndexOf("_parentid",StringComparison.InvariantCultureIgnoreCase)>-1 || _myControl.DataSource.IndexOf(" pid", StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                _myControl.pickxtype = "picker.TreePanel";
                if (typeName.IndexOf("Leaf", StringComparison.Ordinal) > -1)
                    _myControl.pickerCfg = new {leafOnly = true};
            }

            // Applies only when the lookup reads from the module's own master table and references
            // this field's name there.
            if (module != null && _myControl.displayField == _myControl.valueField
                               && !string.IsNullOrEmpty(module.MasterTable)
                               && _myControl.DataSource.IndexOf(module.MasterTable,
                                   StringComparison.OrdinalIgnoreCase) > -1
                               && _myControl.DataSource.IndexOf(_myControl.name,
                                   StringComparison.OrdinalIgnoreCase) > -1)
            {
                _myControl.MValue = false; //解决valueField和displayField相同时值为空,下拉框在某些情况下不显示数据的情况
            }

            return _myControl;
        }
        /// <summary>
        /// 设置LabExComboBox对应的数据集
        /// </summary>
        /// <param name="_myControl"></param>
        /// <param name="isinidata"></param>
        /// <param name="module"></param>
        /// <returns></returns>
        private ComboBox SetBoxStore(ComboBox _myControl, bool isinidata, Module module)
        {
            var store = new DataStore();
            string defaultVal = "";
            // The current value comes from the edited row when there is one, otherwise from the
            // computed default.
            if (module == null || module.Updrow == null)
            {
                defaultVal = _myControl.defaultval?.ToString() ?? "";
            }
            else
            {
                defaultVal = DataTableUtil.Get(module.Updrow, _myControl.name, null)?.ToString() ?? "";
            }

            // Rows for the current value are preloaded only when value and display fields differ,
            // the control is not a radio or checkbox group, and a module and value exist. This
            // lets the display text be shown without another request.
            if (!string.IsNullOrEmpty(_myControl.valueField) && module != null && !string.IsNullOrEmpty(defaultVal) &&
                _myControl.valueField != _myControl.displayField
                && _myControl.xtype != "radiogroup"
                && _myControl.xtype != "CheckboxGroup")
            {
                // Sources that mention P_BaseMixInfoTab get false for both precise and readOnly in
                // DealQuerySql, so they are matched with LIKE instead of equality.
                var useLeftRecord = _myControl.DataSource.IndexOf("P_BaseMixInfoTab")<0;

                // The key field is the list "valueField,displayField", so the value may match
                // either column. For single selection, commas are encoded as %2C so DealQuerySql
                // does not split the value; buildKVWhere's caller turns them back into commas.
                var sql = DealQuerySql(_myControl.DataSource,
                    module.Updrow == null ? null : DataTableUtil.ToHashTable(module.Updrow), null, 
                    null, _myControl.valueField + "," + _myControl.displayField,(_myControl.multiSelect?defaultVal: defaultVal.Replace(",", "%2C")), useLeftRecord, useLeftRecord, false,false);
                // A failing lookup query is logged with the module and field. The store keeps no
                // data and the control is still returned.
                try
                {
                    store.data = DataTableUtil.ToHashTable(dbOperator.ExecuteDataTable(sql, true));
                }
                catch (Exception e)
                {
                    LoggerHandler.Error(this, $"解析字典数据出错{module.ModuleId}=>{_myControl.name},请检查sql和字典数据是否规范！",e);
                }
              
            }

            var ColumnsMetaData = _myControl.columns;
            // Typed searches are sent against the display field.
            _myControl.queryParam = _myControl.displayField;
           
            // extraParams go with every store request and carry the module id, field id, data
            // type, display field and the PopPms encoded as JSON.
            store.extraParams = new
            {
                moduleid = module?.ModuleId,
                dataType = _myControl.FieldDataType,
                FieldId = _myControl.FieldId,
                qfieldid = _myControl.FieldId,
                qfield = _myControl.displayField,
                pmdic = Talsanix.Web.Core.Util.JSON.Encode(_myControl.PopPms)
            };

            _myControl.store = store;
            return _myControl;
        }
        /// <summary>
        /// 构建带参数的querySql 语句
        /// </summary>
        /// <param name="querySql">原始sql</param>
        /// <param name="record"></param>
        /// <param name="leftRecord"></param>
        /// <param name="pams"></param>
        /// <param name="keyField"></param>
        /// <param name="keyValue"></param>
        /// <param name="precise"></param>
        /// <param name="readOnly"></param>
        /// <param name="convertStr"></param>
        /// <param name="doNotSpelling"></param>
        /// <returns></returns>
        public string DealQuerySql(string querySql, IDictionary record, Hashtable leftRecord, Hashtable pams, string keyField, string keyValue, bool precise = false, bool readOnly = false, bool convertStr = false, bool doNotSpelling = false)
        {
            ArrayList arrWhere = new ArrayList();//sql的where条件 
            StringBuilder sqlStr = new StringBuilder();//组装的sql语句

            // Text between # marks is an optional filter block, resolved below according to the
            // record, keyValue and the precise or readOnly flags.
            querySql = querySql ?? "";
            if (querySql.Contains("#")) {
                // Normalises "#and " and "# and " to "# and " so adjacent blocks stay separate
                // matches.
                querySql = new Regex(@"#\ ?and\ ").Replace(querySql, "# and "); //#出现多次的情况，加空格隔开
                // With no record, each block becomes "1=1". In precise or readOnly mode with no
                // key value it becomes "1!=1", returning no rows. {# is first reduced to { so it
                // is not read as a block delimiter. The non-greedy match may span lines.
                if (record == null || record.Count == 0) {
                    if (readOnly | precise) {
                        querySql = new Regex(@"(#)(.|\n)*?(#)").Replace(querySql.Replace("{#", "{"),
                            string.IsNullOrEmpty(keyValue) ? "1!=1" : "1=1");
                    } else {
                        querySql = new Regex(@"(#)(.|\n)*?(#)").Replace(querySql.Replace("{#", "{"), "1=1");
                    }
                } else {
                    // With a record and a key value in exact mode, only the first block decides.
                    // If it holds a placeholder, that block loses its # marks; otherwise every
                    // block becomes "1=1".
                    if (!string.IsNullOrEmpty(keyValue) && (readOnly | precise)) {
                        string pattern = "#(.*?)#";
                        Match match = System.Text.RegularExpressions.Regex.Match(querySql, pattern,
                            RegexOptions.Singleline);
                        string value = match.Groups[1].Value;
                        if (match.Success && value.IndexOf("{") > -1) {
                            querySql = querySql.Replace("#" + value + "#", value);
                        } else {
                            querySql = new Regex(@"(#)(.|\n)*?(#)").Replace(querySql.Replace("{#", "{"), "1=1");
                        }
                    } else {
                        //存在#{} 的情况
                        foreach (Match match in new Regex(@"(#)(.|\n)*?(#)").Matches(querySql))
                        {
                            querySql = querySql.Replace(match.Value, match.Value.Trim('#'));
                        }
                    }
                }
            }

            // LeftRecord entries are added only for keys the record lacks, so record values win.
            // The passed record dictionary is changed in place.
            if (leftRecord != null) {
                if (record == null) {
                    record = new Hashtable();
                }

                foreach (DictionaryEntry item in leftRecord)
                {
                    if (!record.Contains(item.Key))//不存在才覆盖
                    {
                        record[item.Key] = item.Value;
                    }
                }
            }

            // When the query already references {keyField}, or contains {workshopid} past its
            // first character (case-sensitive), no key filter is added and only placeholders are
            // filled.
            bool isUpdrow = !string.IsNullOrEmpty(keyField) &&
                            querySql.IndexOf("{" + string.Format("{0}", keyField) + "}",
                                StringComparison.OrdinalIgnoreCase) > -1;
		    if (querySql.IndexOf("{workshopid}") > 0)
		    {
			    isUpdrow = true;
		    }

            if (isUpdrow)//存在当前记录主键，按照要求来处理
                return PublicUtil.ReqSqlPms(record, leftRecord, querySql, PmType.ReqestPm, user);
            else//key{不存在当前记录的主键}
            {
                // A key filter needs both a key value and a key field.
                if (!string.IsNullOrEmpty(keyValue) && !string.IsNullOrEmpty(keyField))//涉及到不要数据的
                {
                    // Commas after the first character mean a list. In exact mode quotes are
                    // stripped and the list becomes the in-list form, e.g. a,b gives a','b and
                    // then "field in ('a','b')".
                    if (keyValue.IndexOf(',') > 0) {
                        if (precise || readOnly) {
                            keyValue = keyValue.Replace("'", "").Replace(",", "','");
                            arrWhere.Add(buildKVWhere(keyField, keyValue, (precise | readOnly), convertStr, doNotSpelling));
                        }
                        else {
                            // In fuzzy mode each list item gets its own LIKE condition, with %2C
                            // turned back into a comma inside the item.
                            string[] keys = keyValue.Replace("'", "").Split(new[] { ',' });
                            foreach (string _key in keys)
                            {
                                string _where = buildKVWhere(keyField, _key.Replace("%2C", ","), (precise | readOnly), convertStr, doNotSpelling);
                                if (!string.IsNullOrEmpty(_where))
                                {
                                    arrWhere.Add(_where);
                                }
                            }
                        }

                    }
                    else {
                        // A single value has encoded commas restored before its condition is
                        // built.
                        arrWhere.Add(buildKVWhere(keyField, keyValue.Replace("%2C", ","), precise | readOnly, convertStr, doNotSpelling));
                    }

                    if (!string.IsNullOrEmpty(keyField))
                    {
                        bool hasReference = new Regex(@"select(\ ){1,}top ", RegexOptions.IgnoreCase | RegexOptions.Multiline).IsMatch(querySql);
                        int length = 200;
                        int n = 0;
                        // With more than 200 conditions, the query is repeated once per chunk of
                        // 200 OR'd conditions and the copies are joined with ";". For example, 450
                        // conditions give chunks of 200, 200 and 50. This path returns without
                        // filling placeholders.
                        if (arrWhere.Count > length)
                        {
                            // "1!=1" starts each chunk because it leaves an OR chain unchanged.
                            string realWhere = "1!=1";
                            foreach (string item in arrWhere)
                            {
                                realWhere = string.Format("{0} or {1}", realWhere, item);
                                n++;
                                if (n % length == 0)
                                {
                                    Dictionary<string, string> dicInsert = new Dictionary<string, string>() {
                                            { keyField,string.Format(" And ({0})",realWhere)}
                                    };
                                    sqlStr.Append(FieldSearchWhereBuilder.Insert(querySql, dicInsert, false));
                                    sqlStr.Append(";");
                                    realWhere = "1!=1";
                                }
                            }
                            if (n % length != 0)
                            {
                                Dictionary<string, string> dicInsertRest = new Dictionary<string, string>() {
                                        { keyField,string.Format(" And ({0})",realWhere)}
                                };
                                sqlStr.Append(FieldSearchWhereBuilder.Insert(querySql, dicInsertRest, false));
                                sqlStr.Append(";");
                            }

                            return sqlStr.ToString();
                        }

                        //插入过滤信息
                        Dictionary<string, string> dicInsertWhere = new Dictionary<string, string>() {
                                        { keyField,string.Format(" And ({0})",string.Join(" or ", arrWhere.ToArray()))}
                            };
                        // At most 200 conditions are OR'd into one " And (…)" clause inserted
                        // under keyField, and then placeholders are filled from the record.
                        querySql = FieldSearchWhereBuilder.Insert(querySql, dicInsertWhere, false);
                    }
                }

                return PublicUtil.ReqSqlPms(record, leftRecord, querySql, PmType.ReqestPm, user);
            }
        }
        /// <summary>
        /// 构建单个Where条件
        /// </summary>
        /// <param name="keyField"></param>
        /// <param name="keyValue"></param>
        /// <param name="precise"></param>
        /// <param name="convertStr"></param>
        /// <param name="doNotSpelling"></param>
        /// <returns></returns>
        private string buildKVWhere(string keyField, string keyValue, bool precise, bool convertStr = false, bool doNotSpelling = false)
        {
            // The value is trimmed and quote-escaped once, before any branch uses it.
            string escapedValue = EscapeSqlLiteral((keyValue ?? "").Trim());
            // A missing or disallowed field name becomes "1=0", matching nothing instead of
            // putting the name into the SQL.
            if (string.IsNullOrEmpty(keyField) || !SafeSqlFieldListReg.IsMatch(keyField))
            {
                return "1=0";
            }
            else if (keyField.IndexOf(",") > -1)
            {
                // A field list applies the same value to each non-empty field and ORs the results
                // in parentheses, e.g. code,name gives "(code like … or name like …)". The
                // recursion passes untrimmed names, which the pattern allows.
                ArrayList arr = new ArrayList();
                foreach (string _keyField in keyField.Split(new[] { ',' }))
                {
                    if (!string.IsNullOrEmpty(_keyField.Trim()))
                    {
                        arr.Add(buildKVWhere(_keyField, keyValue, precise, convertStr,doNotSpelling));
                    }
                }
                if (arr.Count > 0)
                {
                    return string.Format("({0})", ListUtil.SJoin(arr, " or "));
                }
                else
                    return "1=0";
            }
            else
            {
                // convertStr compares the column as varchar(100) text.
                string findColum = convertStr ? $"convert(varchar(100), {keyField})" : keyField;

                string result = "";
                if (precise)
                {
                    // An exact value containing the ',' separator becomes an IN list with each
                    // item escaped; otherwise it becomes an equality test.
                    if ((keyValue ?? "").IndexOf("','",StringComparison.Ordinal) > -1)
                    {
                        result = $"{findColum} in ('{EscapeSqlInValues(keyValue)}')";
                    }
                    else
                        result = string.Format("{0} = '{1}'", findColum, escapedValue);
                }
                else if (RegexUtil.ENOnlyReg.IsMatch(escapedValue) && !doNotSpelling)//组合搜索
                {
                    // When the value matches RegexUtil.ENOnlyReg and doNotSpelling is false, a
                    // second LIKE test runs against dbo.P_GetPy applied to the column.
                    result = string.Format("{0} like '%{1}%' OR dbo.P_GetPy({0}) like '%{1}%'", findColum, escapedValue);
                }
                else
                    result = string.Format("{0} like '%{1}%'", findColum, escapedValue);
                return result;
            }
        }
        /// <summary>
        /// 获取编辑器单元格的表格列中的编辑器
        /// </summary>
        /// <param name="gridcolumn"></param>
        /// <param name="dr"></param>
        /// <param name="isvaleqkey">值和显示字段是否相等</param>
        /// <param name="module"></param>
        /// <returns></returns>
        public object GetGridColumnEditType(RowColumn gridcolumn, DataRow dr, Module module, out bool isvaleqkey)
        {
            // isvaleqkey stays true unless the editor is exactly a ComboBox whose value and
            // display fields differ.
            isvaleqkey = true;
            //构建编辑器对象
            Field field = this.CreateControl(dr, module, true);
            if (field != null && field.GetType() == typeof(ComboBox))
            {
                var com = (ComboBox) field;
                isvaleqkey = com.valueField == com.displayField;
            }

            // The label is cleared because the editor sits inside a grid cell.
            field.fieldLabel = "";
            return field;
        }

        #endregion

        #region 权限相关
        /// <summary>
        /// 按照行获取权限字段（DataRow)拼接
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public string GetPurviews(DataTable dt)
        {
            // Reads only the first row, so the table must have at least one; Rows[0] throws on an
            // empty table. Only column values containing a comma are kept, appended back to back
            // with no separator added.
            StringBuilder sb = new StringBuilder();
            foreach (DataColumn dc in dt.Columns)
            {
                string purview = dt.Rows[0][dc.ColumnName]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(purview) && purview.Contains(','))
                {
                    sb.Append(purview);
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// 获取权限类型
        /// </summary>
        /// <param name="kcPurview"></param>
        /// <param name="menuid"></param>
        /// <returns></returns>
        public string CheckPurview(string kcPurview, string menuid)
        {
            // The built-in administrator user name gets full rights before any other check.
            if (user != null && user.UserName == "管理员")
            {
                return "AllPurview";//如果是管理员，所有权限
            }
            if (string.IsNullOrEmpty(kcPurview)) return "";

            if (string.IsNullOrEmpty(menuid)) return "";

            // Wrapping both sides in commas makes only whole entries match. For kcPurview 12,130|
            // a menuid of 13 matches neither ,13, nor ,13|, and returns "", while 130 matches
            // ,130|, and returns ReadPurview.
            kcPurview = string.Format(",{0},", kcPurview);
            string allStr = string.Format(",{0},", menuid);
            string readOnlyStr = string.Format(",{0}|,", menuid);

            // A plain entry gives full rights; an entry followed by | gives read-only rights; no
            // entry gives none.
            if (!kcPurview.Contains(allStr))
            {
                if (!kcPurview.Contains(readOnlyStr))
                {
                    return "";
                }
                else
                    return "ReadPurview";
            }
            else
                return "AllPurview";
        }
        #endregion
    }
}
