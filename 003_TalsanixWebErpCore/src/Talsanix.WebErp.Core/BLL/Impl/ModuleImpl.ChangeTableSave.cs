/*
 * Saves one module record by turning the target table's columns into a list of field models and
 * passing that list to the data layer. For each database column it looks up the matching
 * form-column configuration and takes the submitted JSON value. On insert it fills tree codes or
 * default ids, and it also encrypts short passwords, rewrites uploaded file paths and drops
 * columns that may stay empty. The list and the after-save script are stored on EntityModule. The
 * data layer then builds a command parameter, a ModuleCmd runs it, and file messages from that
 * parameter are copied back onto EntityModule.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using Talsanix.Data;
using Talsanix.Web.Core;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Entities.Enums;
using Talsanix.WebErp.Core.Util;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.safety;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.Data.ADO;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// An optype of 1 means insert; any other value is an update, and then column types are
        /// read from masterTable plus "Bak". Parent link values are resolved only when inserting
        /// with batchIndex above zero. skipExecProc is passed unchanged to SaveOneChangeTable.
        /// </summary>
        public ExecResult SaveOneByChangeTable(string moduleId, string idValue, string source, string idField, string masterTable, int optype,int batchIndex=-1, int skipExecProc=0)
        {
            DataTable dtColumns = dataImpl.GetModuleFormColumns(moduleId);
            bool isadd = optype == 1;
            Hashtable table = (Hashtable)JsonUtil.DecodeJson(source);
            DataTable dtModuleFormColumns = (optype == 1 ? masterTable : masterTable + "Bak").EqDtTableColumns();
            Module module = EntityModule;

            Hashtable leftRecord = null;
            // leftRecord maps each field with a non-empty LinkField to the value of a {{parent.x}}
            // default expression. The id field resolves as {{parent. default=""}}, with no field
            // name.
            if ((batchIndex > 0) && (isadd))
            {
                leftRecord = dtColumns.Select("LinkField<>''").Select(r => r["fieldname"])
                    .Select(r => util.GetDefaultValue("{{parent." + (r == idField ? "" : r.ToString()) + " default=\"\"}}", new ModuleCmd()
                    {
                        ModuleId = moduleId,
                    }))
                    .ToHashtable();
            }
            // Returning null from this lambda leaves the column out; the Where at the end removes
            // those nulls.
            var fieldModels = dbOperator.GetColumnDetailsBySql(masterTable, batchIndex).AsEnumerable().Select(row =>
            {
                string colname = (row["name"] == null ? "" : row["name"].ToString()).ToLower();
                DataRow dRow = dtColumns.AsEnumerable().FirstOrDefault(r => (r["fieldname"] == null ? "" : r["fieldname"].ToString()).ToLower() == colname);
                var isnullable = StructUtil.ToBoolean(row["isnullable"]);
                var xtype = StructUtil.ToInt32(row["xtype"]);
                var text = row["text"] == null ? "" : row["text"].ToString();
                var length = StructUtil.ToInt32(row["length"]);
                if (dtModuleFormColumns != null)
                {
                    DataRow eqRow = dtModuleFormColumns.AsEnumerable().FirstOrDefault(r => (DataTableUtil.Get(r, "name", null) == null ? "" : DataTableUtil.Get(r, "name", null).ToString()).ToLower() == colname);
                    // When the type table has a row for this column, its xtype replaces the one
                    // reported for masterTable.
                    if (eqRow != null)
                        xtype = StructUtil.ToInt32(eqRow["xtype"]);
                }
                bool cfgNullAble = true;
                string colCnName = colname;
                object value = table.ContainsKey(colname) ? table[colname] : "";
                Field field = null;
                if (dRow != null)
                {
                    field = new Field(dRow);
                    if (!field.ControlHidden)
                    {
                        // Only visible configured fields supply a Nullable flag and a caption.
                        // Hidden or unconfigured columns stay optional by configuration and use
                        // the lower-cased column name as caption.
                        cfgNullAble = !StructUtil.ToBoolean(DataTableUtil.Get(dRow, "Nullable", 0));
                        colCnName = (DataTableUtil.Get(dRow, "FieldCaption", "")) == null ? "" : DataTableUtil.Get(dRow, "FieldCaption", "").ToString();
                    }
                }

                //db nullable 
                if (!isnullable && !string.IsNullOrEmpty(text) && cfgNullAble)
                    isnullable = true;
                
                Type ctype = PublicUtil.SqlxtypeToProType(xtype);
                // On update, an unconfigured column that is nullable in the database and has an
                // empty value is left out of the field list.
                if ((dRow == null) && (!isadd) && (isnullable) && (value == null || String.IsNullOrEmpty((value == null ? "" : value.ToString()))))
                {
                    return null;
                }
                if ((dRow != null) && (field != null))
                {
                    if (isadd && field.FieldType == (int)DisplayStyle.TreeTri && !string.IsNullOrEmpty(field.DataSource) && leftRecord != null)
                    {
                        string treeValue = value == null ? "" : value.ToString();
                        // leftRecord exists only for batch inserts, so batchIndex > 0 is true
                        // whenever this point is reached and a new tree code is always generated
                        // here.
                        if (string.IsNullOrEmpty(treeValue) || batchIndex > 0
                            || StructUtil.ToInt32(dbOperator.ExecuteScalar(string.Format("select count(1) from {0} where {1}='{2}'", module.MasterTable, field.name, treeValue.Replace("'", "''")), true)) > 0)
                        {
                            // The parent value comes from leftRecord under the field's valueField
                            // key, or "" when it is missing.
                            value = util.GetTreeSpecNo(module.MasterTable, field.name, field.valueField, field.DataSource, leftRecord[field.valueField] == null ? "" : leftRecord[field.valueField].ToString(), ctype, batchIndex);
                        }
                    }
                    else if ((value == null || String.IsNullOrEmpty((value == null ? "" : value.ToString()))) && colname == idField)
                    {
                        string defValue = field.defaultsource == null ? "" : field.defaultsource;
                        if ((defValue ?? "").IndexOf("parent.key", StringComparison.Ordinal) > -1)
                        {
                            // FieldType is compared as text against the numeric value of TreeTri,
                            // which finds the first tree column in the form configuration.
                            DataRow rowParentColumn = dtColumns.AsEnumerable().FirstOrDefault(r => (r["FieldType"] == null ? "" : r["FieldType"].ToString()).ToLower() == ((int)DisplayStyle.TreeTri).ToString().ToLower());
                            if (rowParentColumn != null)
                                defValue = defValue.ToLower().Replace("{parent.key}", string.Format("{{parent.{0}}}", DataTableUtil.Get(rowParentColumn, "ValueMember", null)));
                        }
                        value = util.GetDefaultValue(defValue, new Module() { LeftRecord = leftRecord });
                    }
                }
                if (colname == idField && isadd)
                {
                    // Only on insert, the id value, including one generated above, is stored on
                    // EntityModule.
                    module.IdValue = value == null ? "" : value.ToString();
                }
                // Values of 32 or more characters pass unchanged; shorter values, including an
                // empty one, are encrypted.
                if (colname == "password" && (value == null ? "" : value.ToString()).Length < 32)
                {
                    value = SafetyUtil.EncryptPassword((value == null ? "" : value.ToString()));
                }
                // On insert, empty nullable columns other than the id are dropped, while an empty
                // id is always kept.
                if (isadd && isnullable && (value == null || String.IsNullOrEmpty((value == null ? "" : value.ToString()))) && colname != idField)
                {
                    return null;
                }
                FieldModel model = new FieldModel() { IsNullAble = isnullable, FiledName = colname, dbType = xtype, ctype = ctype, FieldLength = length, FiledValue = value };
                // A required field that is empty still yields a model, and the model carries a
                // message built from the caption.
                if (!cfgNullAble && (value == null || string.IsNullOrEmpty((value == null ? "" : value.ToString()))))
                    model.ValidMsg = colCnName + "不能为空!";
                // File paths are rewritten only for upload-type fields that passed the required
                // check.
                if (string.IsNullOrEmpty(model.ValidMsg) && field!=null && (field.FieldType == (int)DisplayStyle.FileUpload || field.FieldType == (int)DisplayStyle.NewFileUpload))
                {
                    string filepath = (model.hasSpecVal ? model.pmFiledValue : model.FiledValue) == null ? "" : (model.hasSpecVal ? model.pmFiledValue : model.FiledValue).ToString();
                    // A value containing % is left as it is. Otherwise quotes are trimmed and the
                    // value is split on commas into separate files.
                    if (!string.IsNullOrEmpty(filepath) && filepath.IndexOf("%") < 0)
                    {
                        string[] files = filepath.Trim(new char[] { '"' }).Trim(new char[] { '\'' })
                            .Split(',');
                        for (int i = 0; i < files.Length; i++)
                        {
                            var f = files[i];
                            string authority = "";
                            if (f.StartsWith("http"))
                            {
                                // For absolute URLs the path is URL-decoded with spaces turned
                                // back into '+'. The scheme and host are kept only when they match
                                // OAUrl in none of the three ways tested.
                                Uri uri = new Uri(f);
                                authority = string.Concat(uri.Scheme, "://", uri.Authority);
                                f = HttpUtility.UrlDecode(uri.PathAndQuery).Replace(" ", "+");
                                if (OAUrl.Equals(authority, StringComparison.OrdinalIgnoreCase)
                                     || authority.StartsWith(OAUrl, StringComparison.OrdinalIgnoreCase)
                                     || OAUrl.StartsWith(authority, StringComparison.OrdinalIgnoreCase))
                                    authority = "";                               
                            }
                            // Only the part before the first '?' is encoded, and the query after
                            // it is appended unchanged. Any further '?' segments are dropped.
                            string[] as2 = f.Split('?');
                            if (as2.Length > 1)
                            {
                                files[i] = string.Concat(authority, as2[0].UrlEncode(false, true), "?",
                                    as2[1]);
                            }
                            else
                            {
                                files[i] = string.Concat(authority, as2[0].UrlEncode(false, true));
                            }
                        }
                        // FiledValue now holds a string array instead of a single string.
                        model.FiledValue = files;
                    }
                }
                return model;
            }).Where(m => m != null).ToList();
            EntityModule.FieldModels = fieldModels;
            // The after-save script is set on EntityModule before EntityModule is passed to
            // SaveOneChangeTable.
            EntityModule.ScriptAfterSave = dataImpl.ExecAfterSave(moduleId,Prod.dbOperator.Helper);
            SqlCmdParam cmdParam = dataImpl.SaveOneChangeTable(EntityModule, skipExecProc, dtModuleFormColumns, batchIndex);
            ModuleCmd cmd = new ModuleCmd()
            {
                ModuleId = moduleId,
                IdValue = idValue,
                QueryFilter = null,
                QueryParam = null
            };
            // The command is built with the idValue argument, not the id generated for an insert,
            // which is kept only in module.IdValue.
            ExecResult execResult = cmd.Exec(cmdParam);
            EntityModule.FileMsgData = cmdParam.FileMsgData;
            return execResult;
        }

        private sealed partial class RevisionStep
        {
            public bool autoStep;
            public DataTable hisDtVal;
            public int atStepCode;
        }
    }
}
