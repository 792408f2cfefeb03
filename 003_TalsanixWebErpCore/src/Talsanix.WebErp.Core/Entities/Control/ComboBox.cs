/*
 * Describes a drop-down field built from a configuration DataRow and serialized to JSON for the
 * client. The columns shown in the drop-down list come from the row's OtherMember text. When that
 * is blank, they come from running the field's DataSource query with an always-false condition, so
 * that only the column schema comes back. Building those columns may also reset valueField and
 * displayField to the first two query columns when the configured names are not among them. The
 * result is cached in _otherMember. linkParentNames and isPostRecord read placeholders out of
 * DataSource to tell the client which other fields the query depends on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Util;
using Newtonsoft.Json;

namespace Talsanix.WebErp.Core.Entities.Control
{
    public class ComboBox : Field
    {
        /// <summary>
        /// Cache for columns; it stays null while no column list could be built, so the next read
        /// tries again.
        /// </summary>
        private IList<Column> _otherMember;
        /// <summary>
        /// Defaults to true unless set otherwise.
        /// </summary>
        private bool _autoSelect = true;

        public ComboBox(DataRow row) : base(row)
        {
            defaultXtype = "combobox";
        }

        public ComboBox(DataRow row, IPublicUtil util) : this(row)
        {
            this.util = util;
        }

        /// <summary>
        /// Only serialized when DataSource has placeholders. Each parameter token from
        /// GetParamValue loses its surrounding braces and is lowercased, so {DeptId} becomes
        /// deptid.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] linkParentNames
        {
            get
            {
                if (!isPostRecord) return null;
                var k = DataSource.GetParamValue().Select(str => str.Trim("{}".ToCharArray()).ToLower()).ToArray();
                // An empty list becomes null, so the property is left out of the JSON.
                if (k == null || k.Count() == 0) return null;
                return k;
            }
        }

        [JsonIgnore]
        public bool parmbox { get; set; }

        public bool editable { get; set; }

        public bool multiSelect { get; set; }

        public string queryParam { get; set; }

        /// <summary>
        /// True when DataSource has at least one #name# or {name} placeholder; empty markers such
        /// as ## or {} do not match because both patterns need at least one character between the
        /// markers.
        /// </summary>
        public bool isPostRecord
        {
            get
            {
                if (string.IsNullOrEmpty(DataSource)) return false;
                return new Regex("#([^#])+#").IsMatch(DataSource) || new Regex("{([^{])+}").IsMatch(DataSource);
            }
        }

        public string emptyText { get; set; }

        public bool autoSelect
        {
            get => _autoSelect;
            set => _autoSelect = value;
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<Column> columns
        {
            get
            {
                // Built lazily on first read; once cached, later reads return it without querying
                // again.
                if (_otherMember == null)
                {
                    var k = new List<Column>();
                    // OtherMember is a comma-separated list of dataIndex|text pairs.
                    var om = _row.Get("OtherMember", null) as string;
                    if (!string.IsNullOrEmpty((om ?? "").Trim()))
                    {
                        var oms = om.Split(',');
                        foreach (var _col in oms)
                        {
                            if (string.IsNullOrEmpty(_col))
                                continue;
                            // Appending a pipe guarantees at least two parts, so an entry without
                            // text such as dm becomes dm| and yields dataIndex dm with empty text
                            // rather than an index error.
                            var __col = (_col + "|").Split('|');
                            k.Add(new Column
                            {
                                text = __col[1],
                                dataIndex = __col[0],
                                width = 1
                            });
                        }

                        // Only empty entries, such as an OtherMember of ",,", lead here; null is
                        // returned without caching.
                        if (k.Count == 0)
                        {
                            return null;
                        }

                        _otherMember = k;
                    }
                    else if (!string.IsNullOrEmpty(DataSource) && !readOnly)
                    {
                        //通过sql语句添加
                        var datas = DataSource;
                        // With no OtherMember and a field that is not read-only, the columns come
                        // from the query itself.
                        DataTable dtss = null;
                        try
                        {
                            //sql语句加上一条不成立的where，用于获取列名称
                            var parserClass = new Talsanix.Data.ADO.Util.SqlAnalyzer(datas.Replace("#", ""));
                            if (dtss == null)
                            {
                                // The # markers are stripped before parsing, then InsertWhere adds
                                // and 1!=1, so the query runs but returns no rows, only its column
                                // schema.
                                datas = parserClass.InsertWhere(new Dictionary<string, string>
                                {
                                    {"a", "and 1!=1"}
                                });
                                dtss = dbOperator.ExecuteDataTable(
                                    PublicUtil.ReqSqlPmsByRow(null, null, datas, Web.Core.Entities.Enums.PmType.Get)).ToLowerColumnName();
                            }
                        }
                        catch (Exception ex)
                        {
                            // On failure the error is logged and dtss stays null, so _otherMember
                            // stays null and the query is retried on the next read.
                            Web.Core.Log.LoggerHandler.Error(this, "解析下拉框列时执行sql错误：" + ex.GetErrMsg());
                        }

                        // For a wincombobox every column is kept; otherwise the value, display and
                        // ValueMember columns are dropped. Columns beginning with an underscore
                        // are always dropped. The labels map dm, mc and remark to fixed captions;
                        // dm gets width 1 and every other column width 2.
                        if (dtss != null)
                            _otherMember = dtss.Columns.Cast<DataColumn>()
                                .Where(col =>
                                    (xtype.ToLower() == "wincombobox"|| (col.ColumnName != displayField && col.ColumnName != valueField &&
                                     col.ColumnName != (_row.Get("ValueMember", null)?.ToString() ?? ""))) && !col.ColumnName.StartsWith("_")
                                )
                                .Select(col => new Column
                                {
                                    text =
                                        col.ColumnName == "dm"
                                            ? "编码"
                                            : col.ColumnName == "mc"
                                                ? "名称"
                                                : col.ColumnName == "remark"
                                                    ? "备注"
                                                    : col.ColumnName,
                                    dataIndex = col.ColumnName,
                                    width = col.ColumnName == "dm" || col.ColumnName == "编码"
                                        ? 1
                                        : (col.ColumnName == "mc" || col.ColumnName == "名称"
                                            ? 2
                                            : (col.ColumnName == "remark" || col.ColumnName == "备注" ? 2 : 2))
                                }).ToList();
                        // Three outcomes follow: the filter removed nothing or left nothing;
                        // exactly one column survived; or some other count, which keeps the
                        // filtered list as it is.
                        if (_otherMember != null)
                        {
                            // In this case the configured fields may not exist in the query, so a
                            // missing valueField is replaced by the first column and a missing
                            // displayField by the second.
                            if ((_otherMember.Count <= 0 || _otherMember.Count == dtss.Columns.Count))
                            {
                                if (dtss.Columns.Count > 0 && !dtss.Columns.Contains(valueField))
                                {
                                    valueField = dtss.Columns[0].ColumnName;
                                }

                                if (dtss.Columns.Count > 1 && !dtss.Columns.Contains(displayField))
                                {
                                    displayField = dtss.Columns[1].ColumnName;
                                }
                                // When both fields name the same column of a two-column result, a
                                // single caption column is shown.
                                if (valueField==displayField && _otherMember.Count == 2)
                                {
                                    _otherMember = new List<Column>
                                    {
                                        new Column
                                        {
                                            dataIndex = displayField,
                                            width = 1,
                                            text = "名称"
                                        }
                                    };
                                }
                                else
                                {
                                    // Otherwise the list is rebuilt from every query column, this
                                    // time without the filter. The value column is labeled as a
                                    // code with width 1, and the display column as a name with
                                    // width 2.
                                    _otherMember = dtss.Columns.Cast<DataColumn>()
                                        .Select(col => new Column
                                        {
                                            text =
                                                col.ColumnName == "dm"
                                                    ? "编码"
                                                    : col.ColumnName == "mc"
                                                        ? "名称"
                                                        : col.ColumnName == valueField
                                                            ? "编码"
                                                            : col.ColumnName == displayField
                                                                ? "名称"
                                                                : col.ColumnName == "remark"
                                                                    ? "备注"
                                                                    : col.ColumnName,
                                            dataIndex = col.ColumnName,
                                            width = col.ColumnName == valueField || col.ColumnName == "编码"
                                                ? 1
                                                : (col.ColumnName == displayField || col.ColumnName == "名称"
                                                    ? 2
                                                    : (col.ColumnName == "remark" || col.ColumnName == "备注" ? 2 : 2))
                                        }).ToList();
                                }
                            }
                            else if (_otherMember.Count == 1)
                            {
                                _otherMember = _otherMember ?? new List<Column>();
                                // Exactly one extra column survived, so the display column and
                                // then the value column are inserted ahead of it. The display
                                // column is skipped when it starts with an underscore, and the
                                // value column when it equals the display column or starts with
                                // one. Example: columns dm, mc, remark with valueField dm and
                                // displayField mc leave only remark, and the result is dm, mc,
                                // remark.
                                if (!(displayField ?? "").StartsWith("_"))
                                {
                                    _otherMember.Insert(0, new Column
                                    {
                                        dataIndex = displayField,
                                        width = 1,
                                        text = "名称"
                                    });
                                }
                                if (displayField != valueField && !valueField.StartsWith("_")) _otherMember.Insert(0, new Column
                                {
                                    dataIndex = valueField,
                                    width = 1,
                                    text = "编号"
                                });
                            }
                        }
                    }
                }

                // Null when neither source produced columns, which leaves the property out of the
                // JSON.
                return _otherMember;
            }
            // Assigning replaces the cached list, so the lazy build is skipped.
            set => _otherMember = value;
        }

        /// <summary>
        /// pickxtype, pickerCfg and resultFields are passed through as set and omitted from the
        /// JSON while null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string pickxtype { get; set; }


        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object pickerCfg { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string resultFields { get; set; }

        /// <summary>
        /// 是否以编号保存，否则以名称保存
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? MValue { get; set; }

        /// <summary>
        /// Read straight from the row's DoNotSpelling column, defaulting to 0, and not serialized.
        /// </summary>
        [JsonIgnore]
        public bool DoNotSpelling => _row.Get("DoNotSpelling", 0).ToBoolean();
    }
}
