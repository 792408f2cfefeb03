/*
 * Provides the ModuleImpl operations for saving and deleting project development files, finding
 * identity columns, building the field list for an insert or update, and preparing temporary
 * detail tables. The project methods pass their data and the current user's id to dataImpl.
 * GetAOUFields_TabInfo joins the physical column metadata (dtTableColumns) with the form field
 * configuration (dtColumns) and the submitted values (source). For each column it fills in
 * generated or default values, hashes passwords, rewrites file URLs and sets validation messages.
 * It also writes the new record's id into module.IdValue when adding. GetSafeSqlObjectName
 * produces the bracket-quoted names that EnsureBillDetailTempTable puts into its DDL.
 */
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Entities.Enums;
using Talsanix.Web.Core.Util;
using Talsanix.Web.Core.Util.safety;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Control;
using Talsanix.WebErp.Core.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    using Util = Talsanix.Web.Core.Util;

    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        #region 项目开发文件
        /// <summary>
        /// 删除项目开发文件
        /// </summary>
        public BaseResponse DeleteProject(string menuId, string projectName)
        {
            return dataImpl.DeleteProject(menuId, projectName, user.UserId);
        }

        /// <summary>
        /// 保存开发项目
        /// </summary>
        public BaseResponse SaveProject(string projectName, string projectValue, string menuId)
        {
            // Strips the outer braces and turns every colon into '=' and every comma into '|', so
            // "{a:1,b:2}" is stored as "a=1|b=2"; colons or commas inside values are converted
            // too.
            projectValue = projectValue.Trim("{}".ToCharArray()).Replace(":", "=").Replace(",", "|");
            return dataImpl.SaveProject(projectName, projectValue, menuId, user.UserId);
        }

        public string GetIdentityField(string tabname)
        {
            return dataImpl.GetIdentityField(tabname);
        }
        public string GetIdentityField(DataTable tabInfo)
        {
            // Reads the isIdentity flag, treating a missing flag as "0", and returns the
            // lowercased name of the first identity column, or null when there is none.
            return tabInfo.Rows.Cast<DataRow>().Where(row => Util.StructUtil.ToBoolean(Util.DataTableUtil.Get(row, "isIdentity", "0"))).Select(row => (Util.DataTableUtil.Get(row, "name", "")?.ToString() ?? "").ToLower()).FirstOrDefault();
        }
        /// <summary>
        /// Parameters: dtTableColumns holds the table's columns (name, colstat, isIdentity,
        /// isComputed, isnullable, xtype, text, length); dtColumns holds the form configuration
        /// matched by fieldname; eqDtTableColumns only overrides xtype; batchIndex feeds tree
        /// numbering. Returns the non-null models.
        /// </summary>
        protected List<FieldModel> GetAOUFields_TabInfo(Module module, Hashtable source, DataTable dtColumns, Hashtable leftRecord, DataTable dtTableColumns, string identityField, bool isadd, DataTable eqDtTableColumns = null, int batchIndex = 0)
        {
            var idField = module.IdField;
            return dtTableColumns.AsEnumerable().Where(row =>
            {
                var fieldName = (row["name"]?.ToString() ?? "").ToLower();
                int colstat = Util.StructUtil.ToInt32(row["colstat"]);
                bool isComputed = Util.StructUtil.ToBoolean(Util.DataTableUtil.Get(row, "isComputed"));
                bool isIdentity = Util.StructUtil.ToBoolean(Util.DataTableUtil.Get(row, "isIdentity"));
                // Columns with colstat 1 or 4, identity columns and computed columns are never
                // written. On update only columns that have a key in source and are not the
                // module's IdField are kept, and source keys must be lowercase to match.
                if (colstat == 1 || colstat == 4)
                    return false;
                else
                    return !(isIdentity || isComputed) && (isadd || source.ContainsKey(fieldName) && !fieldName.Equals(idField, StringComparison.OrdinalIgnoreCase));
            }).Select(row =>
            {
                var colname = (row["name"]?.ToString() ?? "").ToLower();

                var tabColumn = dtColumns.AsEnumerable().Where(r => (Util.DataTableUtil.Get(r, "fieldname")?.ToString() ?? "").ToLower() == colname).FirstOrDefault();

                var isnullable = Util.StructUtil.ToBoolean(row["isnullable"]);
                var xtype = Util.StructUtil.ToInt32(row["xtype"]);
                string defaultconstraint = (row["text"]?.ToString() ?? "");
                Int32 maxlength = Util.StructUtil.ToInt32(row["length"]);
                if (eqDtTableColumns != null)
                {
                    var tableColumn = eqDtTableColumns.AsEnumerable().Where(r => (Util.DataTableUtil.Get(r, "name")?.ToString() ?? "").ToLower() == colname).FirstOrDefault();
                    if (tableColumn != null)
                    {
                        xtype = Util.StructUtil.ToInt32(tableColumn["xtype"]);
                     
                    }
                }


                bool rule_nullable = true;
                var colName = colname;
                // A column with no submitted value starts as an empty string.
                object obj = source.ContainsKey(colname) ? source[colname] : "";
                Field field = null;
                if (tabColumn != null)
                {
                    field = new Field(tabColumn);
                    // Only visible controls apply the configured Nullable rule and use
                    // FieldCaption in messages; hidden ones keep the column name and stay
                    // optional.
                    if (field.ControlHidden == false)
                    {
                        rule_nullable = !Util.StructUtil.ToBoolean(Util.DataTableUtil.Get(tabColumn, "Nullable", 0)); ;
                        colName = Util.DataTableUtil.Get(tabColumn, "FieldCaption", "")?.ToString() ?? "";
                    }
                }

                // A NOT NULL column that has a default constraint and is not required by the form
                // counts as nullable, so an empty value can be left out and the database default
                // applies.
                if (!isnullable && !string.IsNullOrEmpty(defaultconstraint) && rule_nullable)
                {
                    isnullable = true;
                }

                var type = PublicUtil.SqlxtypeToProType(xtype);

                // On update, an unconfigured nullable column with an empty value is dropped rather
                // than written as empty.
                if (tabColumn == null && !isadd && isnullable && (obj == null || string.IsNullOrEmpty(obj.ToString())))
                {
                    return null;
                }
                if (tabColumn != null && field != null)
                {
                    if (isadd && field.FieldType == 3 && !string.IsNullOrEmpty(field.DataSource) && leftRecord != null)
                    {
                        // For a tree-coded field (FieldType 3) on add, a new code is generated
                        // when the value is empty, when this is not the first record of a batch,
                        // or when the value already exists in the master table.
                        if (string.IsNullOrEmpty(obj?.ToString() ?? "") || batchIndex > 0 || Util.StructUtil.ToInt32(dbOperator.ExecuteScalar(string.Format("select count(1) from {0} where {1}='{2}'", module.MasterTable, field.name, EscapeSqlLiteral(obj?.ToString() ?? "")), true)) > 0)
                        {
                            
                            // The parent key is taken from leftRecord at the field's valueField.
                            obj = util.GetTreeSpecNo(module.MasterTable, field.name, field.valueField, field.DataSource, leftRecord[field.valueField]?.ToString() ?? "", type, batchIndex);
                          
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(obj?.ToString() ?? ""))
                        {
                            //自动编码等规则作用于隐藏控件时也生效
                            if (colname == idField)
                            {
                                var valuesource = field.defaultsource ?? "";
                                // "{parent.key}" is redirected to the ValueMember of the first
                                // FieldType 3 configuration row. For example, with ValueMember
                                // "deptid", "{parent.key}-01" becomes "{parent.deptid}-01".
                                // ToLower lowercases the whole source string.
                                if ((valuesource ?? "").IndexOf("parent.key", StringComparison.Ordinal) > -1)
                                {
                                    var pr = dtColumns.AsEnumerable().Where(r => (Util.DataTableUtil.Get(r, "FieldType")?.ToString() ?? "").ToLower() == (3.ToString() ?? "")).FirstOrDefault();
                                    if (pr != null)
                                    {
                                        valuesource = valuesource.ToLower().Replace("{parent.key}", string.Format("{{parent.{0}}}", Util.DataTableUtil.Get(pr, "ValueMember")));

                                    }
                                }
                                // The default is resolved against a new Module that carries only
                                // leftRecord.
                                obj = util.GetDefaultValue(valuesource, new Module { LeftRecord = leftRecord });
                            }
                        }
                    }

                }

                if (colname == idField && isadd)
                {
                    // Callers read the new record's id from module.IdValue after building the
                    // list.
                    module.IdValue = (obj?.ToString() ?? "");
                }

                // Values of 32 or more characters pass through unchanged; shorter ones are hashed
                // with MD5Util.UserMd5.
                if (colname == "password" && (obj?.ToString() ?? "").Length < 32)
                {
                    obj = MD5Util.UserMd5(obj?.ToString() ?? ""); ;
                }
                // On add, an empty nullable column other than the id is left out of the insert.
                if (isadd && isnullable && string.IsNullOrEmpty(obj?.ToString() ?? "") && colname != idField)
                {
                    return null;
                }

                var model = new FieldModel
                {
                    IsNullAble = isnullable,
                    FiledName = colname,
                    dbType = xtype,
                    ctype = type,
                    FieldLength = maxlength,
                    FiledValue = obj,
                };

                if (!rule_nullable && string.IsNullOrEmpty(obj?.ToString() ?? ""))
                {
                    // The message uses the caption for visible configured fields and the column
                    // name otherwise.
                    model.ValidMsg = colName + "不能为空!";
                }
                // File fields (FieldType 99 or 100) are rewritten only when there is no earlier
                // validation error. A value already containing '%' is left as is.
                if (string.IsNullOrEmpty(model.ValidMsg) && field != null && (field.FieldType == 99 || field.FieldType == 100))
                {
                    var filestr = model.hasSpecVal ? model.pmFiledValue?.ToString() ?? "" : model.FiledValue?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(filestr) && filestr.IndexOf("%") < 0)
                    {
                        // The value is treated as a comma-separated list, with surrounding double
                        // or single quotes removed first.
                        var arr = filestr.Trim('"').Trim('\'').Split(',');
                        for (int i = 0; i < arr.Length; i++)
                        {
                            var item = arr[i];
                            var host = "";
                            if (item.StartsWith("http"))
                            {
                                var uri = new Uri(item);
                                host = uri.Scheme + "://" + uri.Authority;
                                // UrlDecode turns '+' into a space, so spaces are changed back to
                                // '+' before re-encoding.
                                item = HttpUtility.UrlDecode(uri.PathAndQuery).Replace(" ", "+");
                                // A host that matches OAUrl, or where either one starts with the
                                // other, is dropped, so the stored path becomes relative.
                                if (OAUrl.Equals(host, StringComparison.OrdinalIgnoreCase) || host.StartsWith(OAUrl, StringComparison.OrdinalIgnoreCase) || OAUrl.StartsWith(host, StringComparison.OrdinalIgnoreCase))
                                {
                                    host = "";
                                }
                            }
                            // Only the path part is encoded; the query string is appended
                            // unchanged.
                            var parts = item.Split('?');
                            if (parts.Length > 1)
                            {
                                arr[i] = host + Util.FileUtil.UrlEncode(parts[0], false, true) + "?" + parts[1];
                            }
                            else
                            {
                                arr[i] = host + Util.FileUtil.UrlEncode(parts[0], false, true);
                            }
                        }
                        // FiledValue is replaced by a string array rather than the original
                        // comma-joined string.
                        model.FiledValue = arr;
                    }
                }

                return model;
            }).Where(m => m != null).ToList();
        }

        protected string GetSafeSqlObjectName(string objectName)
        {
            // Only letters, digits, underscores, dots and brackets are accepted; anything else,
            // including an empty name, gives "".
            if (string.IsNullOrWhiteSpace(objectName) || !Regex.IsMatch(objectName, @"^[A-Za-z0-9_\.\[\]]+$"))
            {
                return "";
            }

            // Each dot-separated part has its outer brackets stripped and is re-bracketed with
            // inner ']' doubled, so "dbo.[Order]" becomes "[dbo].[Order]"; empty parts such as in
            // "a..b" are dropped.
            return string.Join(".", objectName.Split('.').Where(part => !string.IsNullOrWhiteSpace(part)).Select(part =>
            {
                part = part.Trim().Trim('[', ']');
                return "[" + part.Replace("]", "]]") + "]";
            }));
        }

        /// <summary>
        /// Creates "&lt;DetailTable&gt;_temp" with the detail table's columns and no rows if it is
        /// missing, then adds a nullable nvarchar(50) sysstr column if absent. Each step checks
        /// first, so repeated calls change nothing. It returns silently when a name fails
        /// validation.
        /// </summary>
        protected void EnsureBillDetailTempTable(BillModule module)
        {
            var detailTable = module.DetailTable;
            var tempTable = detailTable + "_temp";
            var safeDetailTable = GetSafeSqlObjectName(detailTable);
            var safeTempTable = GetSafeSqlObjectName(tempTable);
            var literalDetailTable = EscapeSqlLiteral(detailTable);
            var literalTempTable = EscapeSqlLiteral(tempTable);
            if (string.IsNullOrEmpty(safeDetailTable) || string.IsNullOrEmpty(safeTempTable))
            {
                return;
            }
            // OBJECT_ID and COL_LENGTH take the escaped names as string literals, while the DDL
            // uses the bracket-quoted names. SELECT TOP (0) INTO copies the column structure only.
            dbOperator.ExecuteNonQuery($@"
IF OBJECT_ID(N'{literalTempTable}', N'U') IS NULL AND OBJECT_ID(N'{literalDetailTable}', N'U') IS NOT NULL
BEGIN
    SELECT TOP (0) * INTO {safeTempTable} FROM {safeDetailTable};
END;
IF OBJECT_ID(N'{literalTempTable}', N'U') IS NOT NULL AND COL_LENGTH(N'{literalTempTable}', N'sysstr') IS NULL
BEGIN
    ALTER TABLE {safeTempTable} ADD [sysstr] nvarchar(50) NULL;
END;", true);
        }
        #endregion
    }
}
