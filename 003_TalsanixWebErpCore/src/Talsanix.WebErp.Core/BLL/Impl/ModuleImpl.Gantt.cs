/*
 * Module operations for Gantt views and web printing. GanttGetModuleData loads a module's rows
 * through GetModuleData. When a column carries resource SQL, it regroups those rows under resource
 * rows as a two-level tree. GetPrintInfo either stores a row of resolved SQL in
 * p_systemWebPrintTab and hands back its id, or, on older versions, returns the SQL directly.
 * GetPrintData runs those SQL texts by print id or by module, and BuildWebPrintDataContext turns
 * the result sets into a case-insensitive lookup. GetAttcPathByOAUrl searches the configured
 * system databases for one whose OA address matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Talsanix.WebErp.Core.Entities;
using System.Data;

using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.Web.Core.Entities;
using Talsanix.WebErp.Core.Util;

using Talsanix.Web.Core.Util;
using Talsanix.Data.ADO.Util;



namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// 甘特图时间轴，时间段切换获取甘特图数据
        /// </summary>
        public BaseResponse GanttGetModuleData(string ModuleId, string _record, string _leftRecord, string _pams, string _where, bool multi = false, bool grid = false, int contextMenuId = 0)
        {
            BaseResponse response = new BaseResponse();
            BaseModule module = this.GetBaseModule(ModuleId, MenuId);
            if (module == null)
            {
                response.success = false;
                response.msg = "未找到该模块编号对应模块！";
                return response;
            }
            DataTable dtColumn = this.GetColumnRows(ModuleId, 0);
            string sql_resource = "";
            // The first column whose FieldName contains resourceid, in any case, supplies the SQL
            // that lists the resources; later matches are ignored.
            foreach (DataRow dr in dtColumn.Rows)
            {
                string fieldname = dr["FieldName"]?.ToString() ?? "";
                if (fieldname.ToLower().IndexOf("resourceid"
                    ,StringComparison.OrdinalIgnoreCase) > -1)
                {
                    sql_resource = dr["fieldsql"]?.ToString() ?? "";
                    break;
                }
            }
            // Both flat results set msg to v1, which marks that the rows are not grouped under
            // resources.
            if(string.IsNullOrEmpty(sql_resource))
            {
                response = this.GetModuleData(module, _record, _leftRecord, _pams, _where, multi, grid, contextMenuId);
                response.msg = "v1";
                return response;
            }

            var list_resource = dbOperator.ExecuteDataTable(sql_resource, true).ToHashTable(false);

            BaseResponse responseVals = this.GetModuleData(module, _record, _leftRecord, _pams, _where, multi, grid, contextMenuId);
            // responseVals.other is cast to BaseModule, and its MenuPrefix prefixes the field
            // names used by the tree rows.
            var module2 = (BaseModule)responseVals.other;
            var prefix = module2.MenuPrefix;
            var fldname_resource = (prefix + "resourceid").ToLower();
            // Each resource row becomes a tree parent with treeId _1, _2 and so on by position,
            // and an empty items list. Its speciesno and speciesname are copied into the prefixed
            // resourceid and subject fields, so parents and children share column names.
            // Hashtable.Add throws if a resource row already has one of these keys.
            for (int i = 0; i < list_resource.Count; i++)
            {
                var ht_resource = list_resource[i];
                ht_resource.Add("items", new List<Hashtable>());
                ht_resource.Add("treeId", "_" + (i + 1).ToString());
                ht_resource.Add(prefix + "resourceid", ht_resource["speciesno"]?.ToString() ?? "");
                ht_resource.Add(prefix + "subject", ht_resource["speciesname"]?.ToString() ?? "");
            }

            bool is_math = false;
            var list_vals = (List<Hashtable>)responseVals.data;
            // Each data row goes under the first resource whose speciesno equals its resourceid
            // value as text. For example, the row at index 4 under resource _2 gets treeId _2_5.
            // Rows with no match are placed under no parent.
            for (int i = 0; i < list_vals.Count; i++)
            {
                var ht_vals = list_vals[i];
                var _resourceid= ht_vals[fldname_resource]?.ToString() ?? "";
                foreach (var ht_resource in list_resource)
                {
                    var res = ht_resource["speciesno"]?.ToString() ?? "";
                    if (_resourceid == res)
                    {
                        is_math = true;
                        ht_vals.Add("treeId", ht_resource["treeId"]?.ToString() + "_" + (i + 1).ToString());
                        ((List<Hashtable>)ht_resource["items"]).Add(ht_vals);
                        break;
                    }
                }
            }
            // If at least one row matched, the response holds only the resource parents, tot
            // counts resources, and unmatched rows are left out. If none matched, the flat data is
            // returned unchanged.
            if(is_math)
            {
                response.success = true;
                response.data = list_resource;
                response.tot = list_resource.Count;
            }
            else
            {
                response = responseVals;
                response.msg = "v1";
            }
            return response;
        }


        public string GetAttcPathByOAUrl(string url)
        {
            // Each system database group is tried in row order. The first whose OA URL begins with
            // url gives the attachment path, and null means none matched.
            var dtRows = dataImpl.GetSysdbGroup();
            for(int i=0;i<dtRows.Rows.Count;i++)
            {
                int groupId = DataTableUtil.Get(
                    dtRows.Rows[i], "id").ToInt32();
                string msg;
                // Groups without an operator are skipped, and a failure reading the OA URL moves
                // on to the next group.
                Talsanix.Data.ADO.Abstract.AdsOperater ado = new 
                    SysUserImpl().GetServerDbOper(groupId, out msg);
                if(ado!=null)
                {
                    var _dataImpl = new Data.DataImpl() { dbOperator = ado };
                    string temp = "";
                    try
                    {
                        temp = _dataImpl.GetSystemOAUrl();
                    }
                    catch { continue; }
                    if (temp.StartsWith(url))
                    {
                        return _dataImpl.GetSystemAttcPath();
                    }
                }
            }
            return null;
        }

        public BaseResponse GetPrintInfo(string moduleId, string printName, string recStr)
        {
            //不兼容下层系统 --- 兼容处理
            if (ADO.UpdateImpl.Version < 1035)
            {
                return GetPrintInfo_old(moduleId, printName, recStr);
            }
            BaseResponse response = new BaseResponse();
            Hashtable dsNames = null;
            if (!string.IsNullOrEmpty(recStr))
            {
                // The decoded value is cast to Hashtable, so recStr must hold a JSON object.
                dsNames = (Hashtable)JSON.Decode(recStr);
            }            
            response.data = GetPrintInfo(moduleId, printName, dsNames);
            // Success follows whether the private GetPrintInfo returned a table; it returns null
            // when saving the print row fails.
            response.success = response.data != null;
            if (!response.success)
            {
                response.msg = "操作失败，请重试！";
            }
            return response;
        }

        public BaseResponse GetPrintSta(int pid)
        {
            BaseResponse response = new BaseResponse();
            response.success = true;
            response.data = dataImpl.GetPrintSta(pid);
            return response;
        }

        /// <summary>
        /// Builds the print request: connection info for the print client plus a printId. That id
        /// is the key of a new p_systemWebPrintTab row holding the operator, the record id and
        /// every non-empty sql column of the module's print SQL after DealQuerySql has filled in
        /// record values.
        /// </summary>
        Hashtable GetPrintInfo(string moduleId, string printName, Hashtable record)
        {
            BaseResponse response = new BaseResponse();
            Hashtable ht = new Hashtable();
            Hashtable heads = new Hashtable();
            ht.Add("dbServer", WebConfigUtil.Get("dbServer", ""));
            ht.Add("printName", WebConfigUtil.Get("printName", ""));
            // dbName comes from the database entry of the user's connection string, while the old
            // flow reads it from web config.
            ht.Add("dbName", ConfigUtil.ToConDict(user.ConnectionString)["database"]);
            // The print SQL is looked up with an empty record string; the record is applied
            // afterwards through DealQuerySql.
            Hashtable row = dataImpl.GetPrintSqls(moduleId, "", dataImpl.IsBaseModule(moduleId)).ToHashTable().FirstOrDefault();            
            heads.Add("dllcoid", moduleId);
            heads.Add("printname", printName);
            heads.Add("operatorname", user.UserName);
            heads.Add("operatorid", user.UserId);
            var md = GetModule(moduleId);
            var idField = md.IdField;
            // billdocumentid is the record's value for the module's IdField, or empty when there
            // is no record or no such field.
            string recordId = record?[idField]?.ToString() ?? "";
            heads.Add("billdocumentid", recordId);
            if (row != null)
            {
                foreach(DictionaryEntry de in row)
                {
                    string k = de.Key.ToString();
                    string v = de.Value?.ToString() ?? "";
                    if (k.StartsWith("sql") && !string.IsNullOrEmpty(v))
                    {
                        v = DealQuerySql(v, record, null, null, null,null,false,false,false);
                        heads.Add(k,v);
                    }
                }

            }
            
            // AddOrUpdTable saves heads as one row keyed on id, and response.other is returned to
            // the caller as printId.
            response = AddOrUpdTable(
                    new ArrayList() { heads },
                    "p_systemWebPrintTab", "id", true
                    );
            if(!response.success)
            {
                response.msg = "操作失败，请重试！";
                return null;
            }
            ht.Add("printId", response.other);
            return ht;
        }
        
        BaseResponse GetPrintInfo_old(string moduleId, string printName, string recStr)
        {
            BaseResponse response = new BaseResponse();
            Hashtable ht = new Hashtable();
            Hashtable record = null;
            if (!string.IsNullOrEmpty(recStr))
            {
                record = (Hashtable)JSON.Decode(recStr);
            }            

            // The old flow returns the resolved SQL texts inside ht itself, and its success is
            // always true.
            Hashtable row = dataImpl.GetPrintSqls(moduleId, recStr, dataImpl.IsBaseModule(moduleId)).ToHashTable().FirstOrDefault();
            ht.Add("dllcoid", moduleId);
            ht.Add("name", printName);
            ht.Add("dbServer", WebConfigUtil.Get("dbServer", ""));
            ht.Add("dbName", WebConfigUtil.Get("dbName", ""));            
            ht.Add("operatorname", user.UserName);
            if (row != null)
            {
                foreach(DictionaryEntry de in row)
                {
                    string k = de.Key.ToString();
                    string v = de.Value?.ToString() ?? "";
                    if (k.StartsWith("sql") && !string.IsNullOrEmpty(v))
                    {
                        v = DealQuerySql(v, record, null, null, null, null, false, false, false);
                        ht.Add(k,v);
                    }

                }

            }

            response.data = ht;
            response.success = true;
            return response;
        }

        /// <summary>
        /// Runs the print SQL for one print job. A positive printId selects the SQL by that id,
        /// otherwise by module and record string. Each non-empty sql column is filled from the
        /// record and executed, and each result is added as a list of row tables.
        /// </summary>
        ArrayList GetPrintData(string moduleId,string recStr, bool isBase,int printId)
        {
            Hashtable record = null;
            if (!string.IsNullOrEmpty(recStr))
            {
                record = (Hashtable)JSON.Decode(recStr);
            }
            Hashtable row = null;
            if (printId > 0)
            {
                row = dataImpl.GetPrintSqls(printId).ToHashTable().FirstOrDefault();
            }
            else
            {
                row = dataImpl.GetPrintSqls(moduleId, recStr, isBase).ToHashTable().FirstOrDefault();
            }
            ArrayList dataSet = new ArrayList();
            if (row != null)
            {
                foreach (DictionaryEntry de in row)
                {
                    string k = de.Key.ToString();
                    string v = de.Value?.ToString() ?? "";
                    if (k.StartsWith("sql") && !string.IsNullOrEmpty(v))
                    {
                        v = DealQuerySql(v, record, null, null, null, null, false, false, false);
                        // A query that throws adds no entry, so later result sets move down one
                        // position, both in the returned list and in the dataN keys built from it.
                        try
                        {
                            dataSet.Add(
                                dbOperator.ExecuteDataTable(v, true).ToHashTable()
                                );
                        }
                        catch { }
                    }

                }

            }
            return dataSet;
        }

        Hashtable BuildWebPrintDataContext(ArrayList datasets)
        {
            // Keys are matched without regard to case, so template lookups such as DATA0 or BillNo
            // find data0 or billno.
            var context = new Hashtable(StringComparer.OrdinalIgnoreCase);
            Hashtable firstRow = null;
            datasets = datasets ?? new ArrayList();
            for (int i = 0; i < datasets.Count; i++)
            {
                // Items that are neither a Hashtable nor another IDictionary are dropped. Other
                // dictionaries are copied into a case-insensitive Hashtable, while Hashtable rows
                // are kept as they are.
                var rows = datasets[i] as IList;
                var rowList = new ArrayList();
                if (rows != null)
                {
                    foreach (var item in rows)
                    {
                        var row = item as Hashtable;
                        if (row == null && item is IDictionary)
                        {
                            row = new Hashtable((IDictionary)item, StringComparer.OrdinalIgnoreCase);
                        }
                        if (row != null)
                        {
                            rowList.Add(row);
                            if (i == 0 && firstRow == null)
                            {
                                firstRow = row;
                            }
                        }
                    }
                }
                // dataN holds the row itself when the set has exactly one row, and the list
                // otherwise; dataNRows is always the list. For example, sets of 1 and 3 rows give
                // data0 as that row and data1 as a three-item list.
                context["data" + i] = rowList.Count == 1 ? rowList[0] : rowList;
                context["data" + i + "Rows"] = rowList;
            }
            // Fields of the first row of the first set are also exposed at top level, such as
            // billno, but never replace dataN keys already present. An empty or missing first set
            // adds no such fields.
            if (firstRow != null)
            {
                foreach (DictionaryEntry de in firstRow)
                {
                    var key = de.Key?.ToString() ?? "";
                    if (!context.ContainsKey(key))
                    {
                        context[key] = de.Value;
                    }
                }
            }
            return context;
        }
        
        
    }
}
