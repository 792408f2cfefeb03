/*
 * Builds the SQL text behind a module's data queries without executing it, then uses that text to
 * describe the module's HTTP data API. GetBaseModule resolves a module's configuration.
 * GetModuleData, GetModuleDetailData and GetBillSourceData each start from a configured SQL and
 * layer on tree-selection filters, context-menu conditions, search parameters, placeholder
 * substitution and free where clauses, returning the result through an out parameter.
 * GetModuleDataApiInfo picks one of those builders from the module's configured dll name, runs the
 * SQL for a single row and formats the address, parameter table, request sample and response
 * sample as plain text. All database access goes through the dataImpl and dbOperator fields set in
 * the constructor, alongside helpers inherited from ModuleImpl.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Talsanix.Data.ADO.Util;
using Talsanix.Web.Core.BLL;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.BLL.Impl;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Talsanix.Data.Api.BLL
{
    /// <summary>
    /// Extends ModuleImpl, so inherited members used here without shown code (ReqSearchCondition,
    /// DealQuerySql, GetStyles, util, user, MenuId and similar) are reached through this.
    /// </summary>
    public class ApiInfoHandler: ModuleImpl
    {
        #region 构造函数

        /// <summary>
        /// Both fields must be set before any other method runs, because every query here and in
        /// the inherited helpers goes through dataImpl or its dbOperator; the operator is taken
        /// from the same dataImpl so both paths share one connection object.
        /// </summary>
        public ApiInfoHandler(DataImpl dataImpl)
        {
            this.dataImpl = dataImpl;
            this.dbOperator = dataImpl.dbOperator;
        }

        #endregion

        /// <summary>
        /// 获取模块配置
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public virtual BaseModule GetBaseModule(string moduleId)
        {
            BaseModule module = null;

            // "-99" is a built-in module id that is not looked up in configuration: it lists
            // employees from p_employeetab whose sign is null or 0 and whose UseFlag is 1.
            // GetModuleData checks for the same id to link it by speciesno and to skip search
            // conditions.
            if (moduleId == "-99")
            {
                module = new BaseModule();
                module.ModuleId = moduleId;
                module.MasterTable = "p_employeetab";
                module.MasterSql =
                    "select employeeid,p_emp_no,employeename,departmentid,speciesno from p_employeetab where isnull(sign,0)=0 and UseFlag=1";
            }
            else
            {
                // Any other id goes through the inherited two-argument overload with the current
                // MenuId; the result is returned unchanged.
                module = GetBaseModule(moduleId, MenuId);
            }

            return module;
        }
        /// <summary>
        /// 获取模块数据
        /// </summary>
        /// <param name="module"></param>
        /// <param name="_record"></param>
        /// <param name="_leftRecord"></param>
        /// <param name="_pams"></param>
        /// <param name="_where"></param>
        /// <param name="sourceSql"></param>
        /// <param name="multi"></param>
        /// <param name="grid"></param>
        protected virtual void GetModuleData(BaseModule module, string _record, string _leftRecord, string _pams, string _where, out string sourceSql, bool multi = false, bool grid = false, int contextMenuId = 0)
        {
            //取主体记录
            Hashtable record = null;
            // GetModuleData assembles the master-grid query from three JSON inputs: _record (the
            // current row), _leftRecord (one or more selected tree nodes) and _pams (search
            // parameters). _where adds a raw condition. The finished SQL is returned in sourceSql
            // and is not executed here.
            Hashtable leftRecord = null;
            Hashtable pms = null;
            ArrayList leftRecords = null;
            // Works on a local copy of the string, so inserting conditions never changes
            // module.MasterSql itself.
            string masterSql = module.MasterSql;
            if (!string.IsNullOrEmpty(_record))
            {
                // The cast requires _record to be a JSON object; any other JSON shape makes the
                // cast throw.
                record = (Hashtable)JSON.Decode(_record);
            }

            if (!string.IsNullOrEmpty(_leftRecord))
            {
                // A single object is wrapped in brackets so both forms decode to an ArrayList. For
                // example {"id":1} becomes [{"id":1}]. The first element is used for placeholder
                // values, while the tree filter further down uses every element.
                _leftRecord = _leftRecord.StartsWith("[") ? _leftRecord : string.Format("[{0}]", _leftRecord);
                leftRecords = (ArrayList)JSON.Decode(_leftRecord);
                if (leftRecords != null && leftRecords.Count > 0)
                {
                    leftRecord = (Hashtable)leftRecords[0];
                }
            }

            if (!string.IsNullOrEmpty(_pams))
            {
                // Uses as rather than a cast, so search parameters that are not a JSON object
                // leave pms null instead of throwing.
                pms = JSON.Decode(_pams) as Hashtable;
            }

            // Lower-cased token from a context-menu button. It is filled only when UnionField
            // equals UnionValue, and later strips % wildcards next to it.
            string viewMyData = "";
            // Tree and context-menu filters apply only when at least one left record was decoded.
            if (leftRecord != null)
            {
                // A positive contextMenuId takes the filter from that menu button's configuration
                // instead of the module's tree-link configuration.
                if (contextMenuId > 0)
                {
                    var btn = GetContextMenuBtn(contextMenuId, leftRecord);
                    // A configured UnionCond is inserted as written, keyed by UnionField, and
                    // takes priority over the UnionField and UnionValue pair.
                    if (!string.IsNullOrEmpty(btn.UnionCond))
                    {
                        masterSql =
                            new SqlAnalyzer(masterSql).InsertWhere(
                                new Dictionary<string, string>
                                    {
                                        { btn.UnionField, btn.UnionCond }
                                    }, false);
                    }
                    else if (!string.IsNullOrEmpty(btn.UnionField) || !string.IsNullOrEmpty(btn.UnionValue))
                    {
                        // If field and value differ, an equality condition is built. For example,
                        // UnionField status with UnionValue 1 gives " and status ='1'". If they
                        // are equal, no condition is added and the value is kept in viewMyData.
                        if (btn.UnionField != btn.UnionValue)
                        {
                            string ucond =
                                   string.Format(" and {0} ='{1}'",
                                       btn.UnionField, btn.UnionValue);

                            masterSql = new SqlAnalyzer(masterSql).InsertWhere(
                                           new Dictionary<string, string>
                                            {
                                                { btn.UnionField,ucond }
                                            }, false);
                        }
                        else
                        {
                            viewMyData = btn.UnionValue.ToLower();
                        }
                    }
                }
                else
                {
                    Hashtable linkField = null;
                    // The "-99" employee module links tree nodes through speciesno on both sides.
                    // Other modules take the first row of their left-tree configuration, with
                    // fieldname being the filtered column and valuemember the key read from each
                    // selected node.
                    if (module.ModuleId == "-99")
                    {
                        linkField = new Hashtable() { { "fieldname", "speciesno" }, { "valuemember", "speciesno" } };
                    }
                    else
                    {
                        linkField = DataTableUtil.ToHashTable(
                                                        dataImpl.GetBaesModuleLeft(module.ModuleId).Rows.Cast<DataRow>().
                                                            FirstOrDefault());
                    }
                    // Without link configuration the tree selection does not filter the grid.
                    if (linkField != null)
                    {
                        var fieldname = linkField["fieldname"] == null ? "" :
                                            linkField["fieldname"].ToString();
                        var cond = "";
                        // The node key is lower-cased before it is used to read each selected
                        // record and to build the placeholder.
                        var parentkey = linkField["valuemember"] == null ? "" : linkField["valuemember"].ToString().ToLower();

                        //查询sql中未包含树形联动条件，主动拼接
                        if (masterSql.IndexOf(string.Format("{{parent.{0}}}", parentkey),
                        StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // The column's .NET type decides the form of the condition. For a
                            // value type, every node value is quoted into an IN list. Otherwise
                            // each node becomes a prefix LIKE; special modules instead match the
                            // value exactly or with exactly two more characters, using the SQL '_'
                            // wildcards.
                            var numberType = dataImpl.GetTableColumnType(module.MasterTable, fieldname);
                            var condList = new ArrayList();
                            foreach (Hashtable item in leftRecords)
                            {
                                // Single quotes are doubled so each node value stays inside its
                                // SQL string literal.
                                var itemValue = Convert.ToString(item[parentkey]).Replace("'", "''");
                                condList.Add(numberType != null && numberType.IsValueType
                                            ? string.Format("'{0}'", itemValue)
                                            : module.IsSpecModule ? string.Format(" {0} like '{1}__' or {0}='{1}' ", fieldname, itemValue)
                                              : string.Format(" {0} like '{1}%' ", fieldname, itemValue));
                            }
                            // Example with fieldname code and nodes 01 and 02 on a text column: "
                            // and ( code like '01%' or code like '02%' )". On an int column
                            // speciesno with nodes 5 and 7: " and speciesno in ('5','7')".
                            cond = numberType != null && numberType.IsValueType
                                  ? string.Format(" and {0} in ({1})", fieldname, ListUtil.SJoin(condList, ','))
                                   : string.Format(" and ({0})", ListUtil.SJoin(condList, "or"));
                            masterSql = new SqlAnalyzer(masterSql).InsertWhere(
                                   new Dictionary<string, string>
                                        {
                                            { fieldname,cond },
                                        }, false);
                        }
                    }
                } 
            }

            // The employee module gets only the tree filter: no search conditions, placeholders or
            // extra where clauses are applied.
            if (module.ModuleId == "-99")
            {
                sourceSql = masterSql;
            }
            else
            {
                // Must run before ReqSearchCondition. When pms has the four-key column-search
                // shape, BuildDefaultWhere empties it, so ReqSearchCondition then receives no
                // parameters and those keys are not turned into conditions a second time.
                var defaultWhere = BuildDefaultWhere(pms);
                masterSql = ReqSearchCondition(module.CondKey, masterSql, pms, leftRecord);

                // Removes a % directly before or after the token, so a LIKE on it matches exactly.
                // With token abc, "like '%abc%'" becomes "like 'abc'".
                if (!string.IsNullOrEmpty(viewMyData) && masterSql.IndexOf(viewMyData) > -1)
                {
                    masterSql = masterSql.Replace("%" + viewMyData, viewMyData).Replace(viewMyData + "%", viewMyData);
                }

               
                // Placeholders are filled from _record when given, otherwise from the first tree
                // node; the tree node is also passed as the second source. The IDictionary cast
                // gives both operands of ?? the same type.
                masterSql = DealQuerySql(masterSql,
                                  (IDictionary)record ?? leftRecord,
                                  leftRecord);
                masterSql = HandleBmp(module, masterSql);
                // The caller's _where goes in first under the "$where" key, followed by the column
                // search built by BuildDefaultWhere.
                if (!string.IsNullOrEmpty(_where))
                {
                    Dictionary<string, string> pair = new Dictionary<string, string>() {

                    { "$where",_where }

                    };
                    masterSql = new SqlAnalyzer(masterSql).InsertWhere(pair, true);
                }
                if (!string.IsNullOrEmpty(defaultWhere))
                {
                    Dictionary<string, string> pair = new Dictionary<string, string>() {

                    { "$where",defaultWhere }

                    };
                    masterSql = new SqlAnalyzer(masterSql).InsertWhere(pair, true);
                }

                Dictionary<string, string> fontColors = null;
                DataTable styles = null;
                // The Count check matters because CopyToDataTable throws on an empty sequence.
                // When rows exist, the copy means the fieldtype change below alters a separate
                // table and not the one returned by dataImpl.
                var colColorBoxs = dataImpl.GetColorAndBoxColumns(module.ModuleId);
                if (colColorBoxs != null && colColorBoxs.Rows.Count > 0)
                {
                    colColorBoxs = colColorBoxs.Rows.Cast<DataRow>().CopyToDataTable();
                }
                // Only the first column with fieldtype 3 is switched to 1; any further ones keep
                // 3.
                var dropTrees = colColorBoxs.Rows.Cast<DataRow>().Where(row => DataTableUtil.Get(row, "fieldtype", (object)null).ToInt32() == 3);
                var dropTree = dropTrees.FirstOrDefault();
                if (dropTree != null)
                {
                    dropTree["fieldtype"] = 1;
                }

                // Columns with a fieldsql are built into ComboBox controls, and only boxes whose
                // valueField differs from displayField are kept.
                var readonlyComboBox = colColorBoxs.Rows.Cast<DataRow>().Where(row => !string.IsNullOrEmpty((DataTableUtil.Get(row, "fieldsql", (object)null)) == null ? "" : DataTableUtil.Get(row, "fieldsql", (object)null).ToString()))
                    .Select(row => util.CreateControl(row, module, false) as ComboBox).Where(box => box != null && box.valueField != box.displayField).ToList();

                if (grid)
                {
                    // Grid mode only: maps each lower-cased field name to its font colour.
                    // ToDictionary throws if two configured columns share a name once lower-cased.
                    fontColors = colColorBoxs.Rows.Cast<DataRow>()
                    .Where(row => !string.IsNullOrEmpty((DataTableUtil.Get(row, "fontcolor", (object)null)) == null ? "" : DataTableUtil.Get(row, "fontcolor", (object)null).ToString()))
                    .ToDictionary(row => ((DataTableUtil.Get(row, "fieldname", (object)"")) == null ? "" : DataTableUtil.Get(row, "fieldname", (object)"").ToString()).ToLower(), row => ((DataTableUtil.Get(row, "fontcolor", (object)"")) == null ? "" : DataTableUtil.Get(row, "fontcolor", (object)"").ToString()));

                    styles = GetStyles(module.ModuleId);
                }
                // Wrap FillFontColor and FillStyles over the maps gathered above; outside grid
                // mode both maps are still null.
                Func<DataRow, Hashtable> fontColorHandler = row => FillFontColor(row, fontColors);
                Func<DataRow, Hashtable> styleHandler = row => FillStyles(row, styles);

                // sourceSql is assigned on both branches, as the out parameter requires.
                sourceSql = masterSql;
            }
        }

        /// <summary>
        /// 取模块明细数据
        /// </summary>
        /// <param name="module"></param>
        /// <param name="dModule"></param>
        /// <param name="idOrPRow"></param>
        /// <param name="multi"></param>
        /// <param name="grid"></param>
        public virtual void GetModuleDetailData(BaseModule module, BaseDetailModule dModule, string idOrPRow, out string sourceSql, bool multi = false, bool grid = false, bool isAuditAttc = false)
        {
            // GetModuleDetailData builds the SQL for a detail tab under one parent row. An empty
            // sourceSql is the signal for no query, and every early exit below sets it that way.
            if (module == null || dModule == null)
            {
                sourceSql = "";
                return;
            }

            //如果明细转单是本模块，则换成原来的主模块转到
            if (module.ModuleId == dModule.UnionMenuCode)
            {
                //链接主模块id
                module = GetBaseModule(dModule.UnionKey, MenuId);
            }

            //附件查明细附件：从主模块查数据
            var unionSql = isAuditAttc ? module.MasterSql : dModule.UnionSql;
            //附件wordbook最后的 formKey，可为空
            var formKey = dModule.Fromkey;
            // tabKey selects which column configuration is read below. It switches to the linked
            // module when the detail shows another module's data.
            var tabKey = dModule.ModuleId;
            var tranToOtherModule = false;
            var unionCondKey = "";
            //明细业务，明细转单
            if (!string.IsNullOrEmpty(dModule.UnionMenuCode))
            {
                // When the detail jumps to another module, that module's master SQL, id and
                // condition key replace the detail's own. A missing module or SQL yields an empty
                // result.
                var unionModule = GetBaseModule(dModule.UnionMenuCode, MenuId);
                if (unionModule == null || string.IsNullOrEmpty(unionModule.MasterSql))
                {
                    sourceSql = "";
                    return;
                }
                unionSql = unionModule.MasterSql;
                formKey = unionModule.ModuleId; //后来添加的逻辑，自定义表也可查询对应配置对应条件
                tabKey = unionModule.ModuleId;
                tranToOtherModule = true;
                unionCondKey = unionModule.CondKey;
            }

            // Audit-attachment mode uses the parent module's master SQL; otherwise the detail's
            // UnionSql is used, and without any SQL there is nothing to query.
            if (string.IsNullOrEmpty(unionSql))
            {
                sourceSql = "";
                return;
            }

            //转换为Hashtable
            Hashtable parentRecord = null;
            // idOrPRow is either a JSON object holding the parent row, for example
            // {"billid":"A1"}, or a bare key such as A1.
            if (idOrPRow.StartsWith("{"))
            {
                parentRecord = JSON.Decode(idOrPRow, typeof(Hashtable)) as Hashtable;
            }
            

            //取主体记录,一定要用父模块，不使用模块，使用UnionCond需要父模块的数据判断
            if (parentRecord == null && !module.IsReport)
            {
                // With a bare key, the parent row is loaded by running the master SQL filtered on
                // IdField and reading at most one row. Any query error is swallowed and leaves the
                // parent empty. Reports skip this lookup.
                if (!string.IsNullOrEmpty(module.MasterTable))
                {
                    var recodSql = DealQuerySql(module.MasterSql, "",
                                  null,
                                  null, module.IdField, idOrPRow);
                    try
                    {
                        parentRecord = DataTableUtil.ToHashTable(
                                 this.dbOperator.ExecuteDataTable(recodSql, 0, 1)).FirstOrDefault();
                    }
                    catch
                    {

                    }
                }
            }

            // An empty table replaces null so the ContainsKey and index lookups below cannot fail
            // on a missing parent.
            parentRecord = parentRecord ?? new Hashtable();

            var dModuleName = "";
            // Braces are trimmed from the link field, so {billid} becomes billid.
            dModuleName = (dModule.UnionField ?? "").Trim(new char[] { '{', '}' });
            // A parent row carrying the $isPms key holds search parameters, so the linked module's
            // search conditions are applied, with the parent serving as both the parameters and
            // the record.
            if (tranToOtherModule && parentRecord != null && parentRecord.ContainsKey("$isPms"))
            {
                unionSql = ReqSearchCondition(unionCondKey, unionSql, parentRecord, parentRecord);
            }
            // Placeholders in the detail SQL are filled from the parent row.
            unionSql = DealQuerySql(unionSql, parentRecord, parentRecord);

            // A configured UnionCond wins over the field equality: its placeholders are filled
            // from the parent and the whole condition is inserted keyed by the link field.
            if (!string.IsNullOrEmpty(dModule.UnionCond))
            {
                //按照条件取的时候，不能再次过滤
                var uCond = PublicUtil.ReqSqlPms(parentRecord, parentRecord, dModule.UnionCond, PmType.Select, user);
                unionSql = new SqlAnalyzer(unionSql).InsertWhere(
                    new Dictionary<string, string>
                    {
                        { dModuleName, uCond }
                    }, true);
            }
            else if (!string.IsNullOrEmpty(dModuleName))
            {
                // Otherwise the child field must equal the parent's UnionParentField, or the
                // module IdField when that is not set. The parent value is read with a lower-cased
                // key, and a missing key gives an empty result. Example: link {billid} with parent
                // value A'1 gives "and billid='A''1'".
                var parentField = string.IsNullOrEmpty(dModule.UnionParentField)
                                      ? module.IdField : dModule.UnionParentField.Trim(new char[] { '{', '}' });
                if (!parentRecord.ContainsKey(parentField.ToLower()))
                {
                    sourceSql = "";
                    return;
                }
                var condition = string.Format("and {0}='{1}'", dModuleName, Convert.ToString(parentRecord[parentField.ToLower()]).Replace("'", "''"));
                unionSql = new SqlAnalyzer(unionSql).InsertWhere(
                    new Dictionary<string, string>
                    {
                        { dModuleName, condition }
                    }, true);
            }
            Dictionary<string, string> fontColors = null;
            DataTable styles = null;
            List<ComboBox> readonlyComboBox = null;
            if (!string.IsNullOrEmpty(tabKey))
            {
                // Column configuration comes from tabKey. Font colours are collected only in grid
                // mode and throw on duplicate lower-cased field names, as in GetModuleData.
                var colColorBoxs = this.dataImpl.GetColorAndBoxColumns(tabKey);
                readonlyComboBox = colColorBoxs.Rows.Cast<DataRow>().Where(row => !string.IsNullOrEmpty((DataTableUtil.Get(row, "fieldsql", (object)null)) == null ? "" : DataTableUtil.Get(row, "fieldsql", (object)null).ToString()))
                .Select(row => util.CreateControl(row, module, false) as ComboBox).Where(box => box != null && box.valueField != box.displayField).ToList();

                if (grid)
                {
                    fontColors = colColorBoxs.Rows.Cast<DataRow>()
                   .Where(row => !string.IsNullOrEmpty((DataTableUtil.Get(row, "fontcolor", (object)null)) == null ? "" : DataTableUtil.Get(row, "fontcolor", (object)null).ToString()))
                   .ToDictionary(row => ((DataTableUtil.Get(row, "fieldname", (object)"")) == null ? "" : DataTableUtil.Get(row, "fieldname", (object)"").ToString()).ToLower(), row => ((DataTableUtil.Get(row, "fontcolor", (object)"")) == null ? "" : DataTableUtil.Get(row, "fontcolor", (object)"").ToString()));
                }

            }
            // Styles are read for formKey whether or not grid mode is on, unlike GetModuleData.
            styles = GetStyles(formKey);
            Func<DataRow, Hashtable> fontColorHandler = row => FillFontColor(row, fontColors);
            Func<DataRow, Hashtable> styleHandler = row => FillStyles(row, styles);

            sourceSql = unionSql;


        }



        #region Private Method

        /// <summary>
        /// 取上下文菜单按钮
        /// </summary>
        /// <param name="menuid"></param>
        /// <param name="record"></param>
        /// <returns></returns>
        private SysPoPupMenuBtn GetContextMenuBtn(int menuid, Hashtable record)
        {
            // Reads the button definition for menuid and maps only the first row. Literals such as
            // "{comfirm}" are placeholders that DealContextMenuBtn resolves against the record.
            // With no rows the button stays null, and null is passed on and returned.
            SysPoPupMenuBtn btn = null;
            var rows = GetRightMenuRows("", 0, menuid);
            if (rows.Rows.Count > 0)
            {
                btn = rows.AsEnumerable().Select(row => new SysPoPupMenuBtn
                {
                    MenuBtnId = menuid,
                    dllname = row["library"] == null ? "" : row["library"].ToString(),
                    text = row["menucaption"] == null ? "" : row["menucaption"].ToString(),
                    action = row["action"] == null ? "" : row["action"].ToString(),
                    actiontype = StructUtil.ToInt32(row["actiontype"]),
                    dllpar1 = row["param1"] == null ? "" : row["param1"].ToString(),
                    dllpar2 = row["param2"] == null ? "" : row["param2"].ToString(),
                    dllpar3 = row["param3"] == null ? "" : row["param3"].ToString(),
                    dllpar4 = row["param4"] == null ? "" : row["param4"].ToString(),
                    dllpar5 = row["param5"] == null ? "" : row["param5"].ToString(),
                    dllpar6 = row["param6"] == null ? "" : row["param6"].ToString(),
                    dllpar7 = row["param7"] == null ? "" : row["param7"].ToString(),
                    dllpar8 = row["param8"] == null ? "" : row["param8"].ToString(),
                    dllpar9 = row["param9"] == null ? "" : row["param9"].ToString(),
                    dllpar10 = row["param10"] == null ? "" : row["param10"].ToString(),
                    comfirm = "{comfirm}", selectConfirmFlag = "{selectconfirmflag}",
                    nextSelectStepCode = "{nextselectstepcode}", nextSelectStepOper = "{nextselectstepoper}",
                    remark = "{remark}",
                    comfirmOpers = "{comfirmopers}",
                    maxWindow = StructUtil.ToBoolean(row["maxwindow"]),
                    showMode = StructUtil.ToInt32(row["showMode"]),
                }).FirstOrDefault();
            }

            return DealContextMenuBtn(btn, record);
        }

        /// <summary>
        /// 处理上下文菜单按钮参数
        /// </summary>
        /// <param name="btn"></param>
        /// <param name="record"></param>
        /// <returns></returns>
        private SysPoPupMenuBtn DealContextMenuBtn(SysPoPupMenuBtn btn, Hashtable record)
        {
            // Maps actiontype to the parameter mode: 0 is Select, 1 is Comfirm, 2 and 3 are
            // ComfirmNextStep, and any other value keeps Select.
            if (btn != null)
            {
                // 0之时根据record获取表达式值，1之时根据comfirmopers获取值
                var pmtype = PmType.Select;
                switch (btn.actiontype)
                {
                    case 0:
                        pmtype = PmType.Select;
                        break;
                    case 1:
                        pmtype = PmType.Comfirm;
                        break;
                    case 2:
                    case 3:
                        pmtype = PmType.ComfirmNextStep;
                        break;
                }

                // The library name is resolved with the default mode. The action text is left raw
                // for confirm buttons and resolved against the record otherwise.
                btn.dllname = this.util.GetDefaultValue(btn.dllname ?? "", record, null);
                btn.action = pmtype == PmType.Comfirm ? btn.action :
                    this.util.GetDefaultValue(btn.action, record, null, pmtype == PmType.Comfirm ? PmType.Action : pmtype);

                // Every dllpar and confirm field is resolved against the record in the same mode,
                // so their placeholders are filled consistently.
                btn.dllpar1 = this.util.GetDefaultValue(btn.dllpar1, record, null, pmtype);
                btn.dllpar2 = this.util.GetDefaultValue(btn.dllpar2, record, null, pmtype);
                btn.dllpar3 = this.util.GetDefaultValue(btn.dllpar3, record, null, pmtype);
                btn.dllpar4 = this.util.GetDefaultValue(btn.dllpar4, record, null, pmtype);
                btn.dllpar5 = this.util.GetDefaultValue(btn.dllpar5, record, null, pmtype);
                btn.dllpar6 = this.util.GetDefaultValue(btn.dllpar6, record, null, pmtype);
                btn.dllpar7 = this.util.GetDefaultValue(btn.dllpar7, record, null, pmtype);
                btn.dllpar8 = this.util.GetDefaultValue(btn.dllpar8, record, null, pmtype);
                btn.dllpar9 = this.util.GetDefaultValue(btn.dllpar9, record, null, pmtype);
                btn.dllpar10 = this.util.GetDefaultValue(btn.dllpar10, record, null, pmtype);

                btn.comfirm = this.util.GetDefaultValue(btn.comfirm, record, null, pmtype);
                btn.selectConfirmFlag = this.util.GetDefaultValue(btn.selectConfirmFlag, record, null, pmtype);
                btn.nextSelectStepCode = this.util.GetDefaultValue(btn.nextSelectStepCode, record, null, pmtype);
                btn.nextSelectStepOper = this.util.GetDefaultValue(btn.nextSelectStepOper, record, null,
                                                                   pmtype);
                btn.comfirmOpers = this.util.GetDefaultValue(btn.comfirmOpers, record, null, pmtype);
                btn.remark = this.util.GetDefaultValue(btn.remark, record, null, pmtype);
                // PmStr is an extra query: carriage returns and tabs are trimmed from both ends
                // and leading # removed, then its parameters are filled from the record and it is
                // run. The first row becomes Pms and dllpar6 is cleared. If the query throws, both
                // keep their previous values.
                if (!string.IsNullOrEmpty(btn.PmStr))
                {
                    var sql = PublicUtil.ReqSqlPms(record, null, btn.PmStr.Trim("\r\t".ToCharArray()).TrimStart('#'), PmType.Select, user);
                    try
                    {
                        btn.Pms = DataTableUtil.ToHashTable(this.dbOperator.ExecuteDataTable(sql).Rows.Cast<DataRow>().FirstOrDefault());
                        btn.dllpar6 = "";
                    }
                    catch
                    {

                    }
                }
            }

            return btn;
        }

        /// <summary>
        /// 生成不允许查询全部的配置
        /// </summary>
        /// <param name="pms">IK2框架中传入的查询参数</param>
        /// <returns></returns>
        private string BuildDefaultWhere(Hashtable pms)
        {
            // Returns an empty string unless pms has exactly four entries including _colpm,
            // _colpmoper and _colpmval; the fourth is read as _fid. Whenever that shape matches,
            // pms is cleared, even if validation below then rejects the values.
            var sql = "";
            if (pms != null && pms.Count == 4 && pms.ContainsKey("_colpm") && pms.ContainsKey("_colpmoper") && pms.ContainsKey("_colpmval"))
            {
                var col = pms["_colpm"] == null ? "" : pms["_colpm"].ToString();
                var op = pms["_colpmoper"] == null ? "" : pms["_colpmoper"].ToString();
                var value = pms["_colpmval"] == null ? "" : pms["_colpmval"].ToString();
                var fid = pms["_fid"].ToInt32();
                //清空参数，不然会有fid参数导致条件引发报错,
                pms.Clear();

                // The column name may contain only word characters, dots, brackets and backticks,
                // for example a.[name]. The operator must be one of the eight listed, and the
                // value must not be empty.
                if (!string.IsNullOrEmpty(col) && Regex.IsMatch(col, @"^[\w\.\[\]`]+$")
                    && !string.IsNullOrEmpty(value)
                    && new[] { ">", "<", "=", ">=", "<=", "<>", "in", "like" }.Contains(op))
                {
                    // Matching is case-sensitive and works on substrings: each listed keyword is
                    // cut out wherever it appears, so record becomes recd. Single quotes are then
                    // removed as well.
                    var reg = new Regex(@"select|insert|delete|from|count\(|drop table|update|truncate|asc\(|mid\(|char\(|xp_cmdshell|exec master|netlocalgroup administrators|:|net user|""|or|and");
                    value = reg.Replace(value, "").Replace("'", "");
                    // A positive _fid marks a drop-down column. The value is matched against the
                    // combo's display field inside its data source, and the condition becomes an
                    // IN subquery on its value field. The last DealQuerySql argument is true
                    // unless the operator is like.
                    if (fid > 0)
                    {
                        //下拉字段转id=查询
                        var dt = GetColumnRows(null, fid);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            var row = dt.Rows[0];
                            var box = new ComboBox(row, this.util);
                            var comboBoxSql = box.DataSource;    
                            value = string.Format("(select {0} from ({1}) a)", box.valueField, DealQuerySql(comboBoxSql, "", "", "", box.displayField, value, op != "like"));
                            op = "in";
                        } 
                    }
                    else
                    {
                        // Literal forms: in splits on commas, so a,b gives ('a','b'). like wraps
                        // the value in % unless it already contains one, so abc gives '%abc%'.
                        // Every other operator just quotes the value. Example result: "and name
                        // like '%abc%'".
                        value = op == "in"
                                    ? string.Format("('{0}')", value.Replace(",", "','"))
                                    : op == "like"
                                          ? (value.IndexOf("%") > -1 ? string.Format("'{0}'", value) : string.Format("'%{0}%'", value))
                                          : string.Format("'{0}'", value);
                    }
                    sql = string.Format("and {0} {1} {2}", col, op, value);
                }
            }
            return sql;
        }
        #endregion
        #region 单据源处理数据
        /// <summary>
        /// 获取单据源处理后的数据
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="sourceId"></param>
        /// <param name="pams"></param>
        /// <param name="w"></param>
        /// <param name="leftRecords"></param>
        /// <param name="isDetail"></param>
        /// <param name="success"></param>
        /// <param name="sourcesql"></param>
        /// <param name="module"></param>
        public virtual void GetBillSourceData(string moduleId, string sourceId, string pams, string w, string leftRecords, bool isDetail,
                                             out bool success, out string sourcesql, out BillSourceModule module)
        {
            // The outputs start as failure and empty SQL; they change only when a bill-source
            // module is found.
            success = false;
            sourcesql = "";
            Hashtable pms = null;
            ArrayList leftRecordAry = new ArrayList();
            //获取模块数据
            module =
                GetBillSourceModule(moduleId, sourceId, "", true).FirstOrDefault();
            if (!string.IsNullOrEmpty(pams))
            {
                pms = JSON.Decode(pams) as Hashtable;
            }

            if (!string.IsNullOrEmpty(leftRecords))
            {
                // A single object is wrapped so the decode always targets an array, as in
                // GetModuleData.
                if (!leftRecords.StartsWith("[")) leftRecords = string.Format("[{0}]", leftRecords);
                leftRecordAry = JSON.Decode(leftRecords) as ArrayList;
            }
            if (module != null)
            {
                // The detail flag picks the detail or master SQL, and a missing SQL becomes empty
                // text.
                var sql = isDetail ? module.DetailSql : module.MasterSql;
                sql = sql ?? "";
                // The SQL is lower-cased before any processing, so every later match and
                // placeholder operates on lower-case text.
                var sqlstr = sql.ToLower();
                var sourceType = module.SourceType; //单据源取值方式
                if (!isDetail)
                {
                    // For the master query, search conditions apply unless SourceType is 1. Then
                    // each #...# segment, matched lazily and across lines, is replaced by 1=1. For
                    // example "where #a.x={x}# and b=1" becomes "where 1=1 and b=1".
                    sqlstr = sourceType != 1 ? ReqSearchCondition(module.Fromkey, sqlstr, pms, null) : sqlstr;
                    sqlstr = new Regex(@"(#)(.|\n)*?(#)").Replace(sqlstr, "1=1");
                    sqlstr = PublicUtil.ReqSqlPms(null, null, sqlstr,
                                                      PmType.Select, user);
                }
                else
                {
                    // For details with SourceType 1, configured conditions for Fromkey are used
                    // when present. Otherwise each pms key made of word characters and dots
                    // becomes a prefix LIKE, so code=A1 gives " and code like 'A1%'".
                    switch (sourceType)
                    {
                        case 1:
                            {
                                var wheres = new Dictionary<string, string>();
                                var conditions = dataImpl.GetCondition(module.Fromkey, 0);
                                if (conditions.Rows.Count > 0)
                                {
                                    sqlstr = ReqSearchCondition(conditions, sqlstr, pms, null);
                                }
                                else if (pms != null)
                                {
                                    foreach (DictionaryEntry entry in pms)
                                    {
                                        if (!Regex.IsMatch(Convert.ToString(entry.Key), @"^[\w\.]+$")) continue;
                                        wheres[entry.Key == null ? "" : entry.Key.ToString()] = string.Format(" and {0} like '{1}%'", entry.Key, Convert.ToString(entry.Value).Replace("'", "''"));
                                    }
                                }
                                if (leftRecordAry != null && leftRecordAry.Count > 0)
                                {
                                    var cond = "";
                                    // Finds "<IdField> like '{<IdField>}%'" with any spacing,
                                    // ignoring case, and swaps in the selection. One record X
                                    // gives "id like 'X%' ", while X and Y give "id in ('X','Y')".
                                    var regex = new Regex(
                                        string.Format("{0}\\ +like\\ +'{{{0}}}%'", module.IdField),
                                        RegexOptions.IgnoreCase | RegexOptions.Multiline);
                                    var recordList = new ArrayList();
                                    foreach (Hashtable item in leftRecordAry)
                                    {
                                        recordList.Add(Convert.ToString(item[module.IdField]).Replace("'", "''"));
                                    }
                                    cond = string.Format(leftRecordAry.Count > 1 ? "{0} in ('{1}')" : "{0} like '{1}%' ", module.IdField, ListUtil.SJoin(recordList, "','"));
                                    sqlstr = regex.Replace(sqlstr, cond);
                                }
                                if (wheres.Count > 0)
                                {
                                    sqlstr = new SqlAnalyzer(sqlstr).InsertWhere(wheres, false);
                                }

                                // Placeholders are filled from the first selected record; unlike
                                // the default branch, no user is passed.
                                sqlstr = PublicUtil.ReqSqlPms(
                                    leftRecordAry != null && leftRecordAry.Count > 0
                                        ? (Hashtable)leftRecordAry[0]
                                        : null, null, sqlstr,
                                    PmType.Select);
                            }
                            break;
                        default:
                            {
                                sqlstr = PublicUtil.ReqSqlPms(
                                   leftRecordAry != null && leftRecordAry.Count > 0 ? (Hashtable)leftRecordAry[0] : null, null, sqlstr,
                                   PmType.Select, user);
                            }
                            break;
                    }
                }

                //模糊搜索条件
                if (!string.IsNullOrEmpty(w))
                {
                    Dictionary<string, string> pair = new Dictionary<string, string>() {                        
                        { "$where",w }                        
                    };
                    sqlstr = new SqlAnalyzer(sqlstr).InsertWhere(pair, false, false, true);
                }
                // Final placeholder pass with the first selected record; success is set only when
                // a module was found.
                sourcesql = DealQuerySql(sqlstr, null, leftRecordAry != null && leftRecordAry.Count > 0 ? (Hashtable)leftRecordAry[0] : null);

                success = true;
            }
        }
        #endregion

        /// <summary>
        /// 获取模块明细数据接口信息
        /// </summary>
        ///  <param name="moduleId"></param> 
        /// <param name="sourceId"></param>
        ///  <param name="detailId"></param>
        ///  <param name="detail"></param>
        ///  <param name="leftRecords"></param>
        /// <returns></returns>
        public string GetModuleDataApiInfo(string moduleId, string sourceId,string detailId, bool detail, string leftRecords)
        {
            // Produces a plain-text API description. The sections are the request URL, the method,
            // the content type, the parameter table as JSON, a request sample and a one-row
            // response sample. It runs several queries, including the built SQL.
            var html = "";
            Hashtable requestParam = new Hashtable();
            requestParam.Add("moduleId", moduleId);
            requestParam.Add("sourceId", sourceId);
            requestParam.Add("detailId", detailId);
            //查询ip与端口
            var systems = dataImpl.dbOperator.ExecuteDataTable("select top 1 * from p_systemtab");
            var system = systems != null && systems.Rows.Count > 0 ? systems.Rows[0] : null;
            if (system == null) return "系统数据错误";

            // The module's dll file name decides between the bill-source path and the ordinary
            // module path. Appending "" turns a null scalar into an empty string.
            var dllname = dataImpl.dbOperator.ExecuteScalar(string.Format("select top 1 dllfileName from p_formmenuconfigtab where purviewId='{0}'", (moduleId ?? "").Replace("'", "''"))) + "";
            var url = string.Format("{0}/Api/ModuleAjaxApi.ashx", system["OAUrl"]);
            html += "请求地址:\r\n" + url + "\r\n";
            var reqMethod = "POST";
            html += "请求方式:\r\n" + reqMethod + "\r\n";
            var reqContentType = "text/plain; charset=utf-8";
            html += "数据格式:\r\n" + "Content-Type:" + reqContentType + "\r\n";
            DataTable requestTable = new DataTable();
            string[] requestColumns = {
                            "参数名",
                            "类型",
                            "是否必填",
                            "备注"
                        };
            Type[] requestColumnsTypes = {
                            typeof(string),
                            typeof(string),
                            typeof(bool),
                            typeof(string)
                        };
            string[] parameNames;
            Type[] types;
            bool[] requireds;
            string[] remarks;
            var sql = "";
            string responseSql = "";
            Hashtable responsedefine = new Hashtable();
            Hashtable requestSample = new Hashtable();
            // Bill-source path: the SQL comes from GetBillSourceData with no search parameters.
            // Response captions come from the detail or grid source tables by sourceid, and
            // condition fields come from the source's Fromkey.
            if (dllname.Equals("Talsanix.PubBill.dll", StringComparison.CurrentCultureIgnoreCase))
            {
                BillSourceModule tmpMod = null;
                bool tmpSuccess = false;
              GetBillSourceData(moduleId, sourceId, "", "", leftRecords, detail, out tmpSuccess, out sql, out tmpMod);
                if (detail)
                {
                    responseSql = string.Format("select * from p_systembillsourcedetail where sourceid='{0}'", (sourceId ?? "").Replace("'", "''"));
                }
                else
                {
                    responseSql = string.Format("select * from p_systembillsourcegrid where sourceid='{0}'", (sourceId ?? "").Replace("'", "''"));
                }
                var BillConditionTable = this.dataImpl.GetCondition(tmpMod.Fromkey, 0);
                foreach (DataRow row in BillConditionTable.Rows)
                {
                    
                    // responsedefine maps each condition field name to its caption; Hashtable.Add
                    // throws if a field name appears twice.
                    responsedefine.Add(row["fieldname"] + "", row["fieldcaption"] + "");
                }
                parameNames = new string[] { "moduleId", "sourceId", "detail", "pms", "method", "pageSize", "currPage" };
                types = new Type[] { typeof(string), typeof(int), typeof(bool), typeof(System.Collections.Generic.List<string>), typeof(string), typeof(int), typeof(int) };
                // The loop below walks parameNames.Length entries and reads types, requireds and
                // remarks at the same index, so those arrays must be at least that long.
                requireds = new bool[] { true, true, false, false, true, false, false, false };
                remarks = new string[] { "主模块编号", "单据来源编号", "是否为单据明细", "搜索条件(模块配置条件,格式:" + JsonConvert.SerializeObject(responsedefine) + ")", "请求方法名(GetModuleData)", "每页数据量(默认为50)", "当前页码(默认为1)" };
            }
            else
            {
                var tmpModule = GetBaseModule(moduleId);
                responseSql=string.Format("select * from p_systemwordbooktab where tab='{0}'",(moduleId ?? "").Replace("'", "''"));
                var BillConditionTable = this.dataImpl.GetCondition(tmpModule.CondKey, 0);
                foreach (DataRow row in BillConditionTable.Rows)
                {
                    responsedefine.Add(row["fieldname"]+"", row["fieldcaption"] +"");
                }
                // An empty or non-positive detailId documents the master grid query, built with
                // grid mode on. Otherwise the detail's query is built, with leftRecords used as
                // the parent id or row.
                if (string.IsNullOrEmpty(detailId) || detailId.ToInt32()<=0)
                {
                    // 单据的数据，此时可能需要其他参数筛选
                   GetModuleData(tmpModule, "", "", "", "", out sql, false, true);
                }
                else
                {
                    
                    var tmpBaseDetailModule = GetBaseDetailModuel(detailId.ToInt32(), false);
                    // 详细模块的数据，一般是fkey跟单号
                   GetModuleDetailData(tmpModule, tmpBaseDetailModule, leftRecords, out sql);
                }
                
                parameNames = new string[] { "moduleId", "detailId", "pms", "method", "pageSize", "currPage" };
                types = new Type[] { typeof(string), typeof(string), typeof(System.Collections.Generic.List<string>), typeof(string), typeof(int), typeof(int) };
                requireds = new bool[] { true, true, false, true, false, false };
                remarks = new string[] { "主模块编号", "明细模块编号(如果不为空，则请求明细数据)", "搜索条件(模块配置条件,格式:" + JsonConvert.SerializeObject(responsedefine) + ")", "请求方法名(GetModuleData)", "每页数据量(默认为50)", "当前页码(默认为1)" };
            }
            // Builds the four columns of the parameter table: name, type, required flag and
            // remark.
            for (int i = 0; i < 4; i++)
            {
                DataColumn column = new DataColumn();
                column.ColumnName = requestColumns[i];
                column.DataType = requestColumnsTypes[i];
                column.Caption = requestColumns[i];
               
                requestTable.Columns.Add(column);
            }
            //字段
            for (int i = 0; i < parameNames.Length; i++)
            {
                DataRow row = requestTable.NewRow();
                row["参数名"] = parameNames[i];
                row["类型"] = types[i].Name;
                row["是否必填"] = requireds[i];
                row["备注"] = remarks[i];
                requestTable.Rows.Add(row);
                //添加请求示例
                if (parameNames[i].Equals("pms"))
                {
                    requestSample.Add(parameNames[i], JsonConvert.SerializeObject(responsedefine));
                }
                else
                    if (parameNames[i].Equals("method"))
                    {
                        requestSample.Add(parameNames[i], "GetModuleData");
                    }
                    else
                    {
                        requestSample.Add(parameNames[i], requestParam.ContainsKey(parameNames[i]) ? requestParam[parameNames[i]] : parameNames[i] + "Value");
                    }
            }

            
            html += "请求参数信息:\r\n" + JsonConvert.SerializeObject(requestTable) + "\r\n";
            string requestFormat = "url:\r\n{0}\r\nbody:\r\n{1}\r\n";
            requestFormat = string.Format(requestFormat, url, JsonConvert.SerializeObject(requestSample));
            html += "请求示例:\r\n" + requestFormat+"\r\n";
            // 响应信息
             sql = System.Text.RegularExpressions.Regex.Replace(sql, "select ", "$0 top 1 ");
             var sqlData = dataImpl.dbOperator.ExecuteDataTable(sql);
             var responseData = dataImpl.dbOperator.ExecuteDataTable(responseSql);
             // Clone copies the schema without rows. Setting every column to string is allowed
             // only because the clone is empty, and it lets captions be stored in any column.
             var sampleData = sqlData.Clone();
             foreach (DataColumn tmpCol in sampleData.Columns)
             {
                 tmpCol.DataType = typeof(string);
             }
            var sampleRow= sampleData.NewRow();
             
            DataRow[] userRows=null;
            // Each result column is looked up by fieldname in the response configuration. Bill
            // sources take the userName caption, other modules userName1, and columns without
            // configuration stay DBNull.
            foreach (DataColumn tmpCol in sampleData.Columns)
            {
                userRows = responseData.Select(string.Format("fieldname='{0}'", tmpCol.ColumnName));
                if (userRows.Length>0)
                {
                    if (dllname.Equals("Talsanix.PubBill.dll", StringComparison.CurrentCultureIgnoreCase))
                    {
                        sampleRow[tmpCol.ColumnName] = userRows[0]["userName"];
                    }
                    else
                    {
                        sampleRow[tmpCol.ColumnName] = userRows[0]["userName1"];
                    }
                }
            }
            sampleData.Rows.Add(sampleRow);
            // The sample row holds captions rather than data; sqlData serves only to supply the
            // column set.
            var sampleJson=JsonConvert.SerializeObject(sampleData);
            html += "响应示例:\r\n" +sampleJson+ "\r\n";
            return html;
           
        }

        /// <summary>
        /// 获取模块保存接口信息
        /// </summary>
        ///  <param name="moduleId"></param> 
        /// <param name="data"></param>
        ///  <param name="details"></param>
        ///  <param name="_leftRecord"></param>
        ///  <param name="isadd"></param>
        /// <returns></returns>
        public string GetAddOrUpdApiInfo(string moduleId, string data,string details,string _leftRecord,bool isadd)
        {
            // Decodes the save payload, details and left record, but every path that finishes
            // returns an empty string.
            var module = GetBaseModule(moduleId);

            // Empty data or "[]" returns at once; a single object is wrapped so it decodes to an
            // ArrayList.
            if (string.IsNullOrEmpty(data) || data == "[]") return "";
            data = data.StartsWith("[") ? data : string.Format("[{0}]", data);
            ArrayList records = (ArrayList)JSON.Decode(data);
            Hashtable details1 = null;
            if (!string.IsNullOrEmpty(details))
            {
                // Details are decoded only when the text is wrapped in braces, and the left record
                // only when it starts with one, so other shapes leave them null.
                if (details.StartsWith("{") && details.EndsWith("}"))
                {
                    details1 = (Hashtable)JSON.Decode(details);
                }
            }
            Hashtable leftRecord = null;
            if (!string.IsNullOrEmpty(_leftRecord))
            {
                if (_leftRecord.StartsWith("{"))
                {
                    leftRecord = (Hashtable)JSON.Decode(_leftRecord);
                }
            }
            return "";
        }
    }
}
