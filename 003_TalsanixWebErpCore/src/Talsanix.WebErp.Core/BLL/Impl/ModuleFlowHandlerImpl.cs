/*
 * Builds the approval flow chart for a module's document, together with its progress.
 * GetFlowChartData loads the module, the bill state and the step history, then loads the
 * configured steps. It can drop automatic steps, and it relinks the remaining steps around them:
 * through FindNotAutoPCode in the older workflow, or by rewriting next-step lists in the newer
 * one. Next it works out the current step and fills in the operator and viewer user lists for each
 * step. ToFlowStepInfo turns the rows into FlowStepInfo objects, and GetAuditHisRow attaches the
 * audit history of each step that is already reached.
 */
using System;
using System.Data;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using System.Security.Cryptography;
using System.Web;
using System.Data.SqlClient;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// Walks up the pStepCode chain for as long as the parent is one of autoRows, and returns
        /// the first ancestor code that is not automatic. It returns an empty string when the row
        /// has no parent. For example, if step 300 has parent 200, 200 is automatic, and 200's
        /// parent is 100, the result is "100".
        /// </summary>
        private string FindNotAutoPCode(DataRow row, IEnumerable<DataRow> autoRows)
        {
            string pStepCode = DataTableUtil.Get(row, "pStepCode")?.ToString() ?? "";
            if (string.IsNullOrEmpty(pStepCode))
                return "";

            var pRow = autoRows.FirstOrDefault(_row => DataTableUtil.Get(_row, "stepcode")?.ToString() == pStepCode);
            if (pRow != null)
            {
                return FindNotAutoPCode(pRow, autoRows);
            }
            else
                return pStepCode;
        }
        public BaseResponse GetFlowChartData(string moduleId, int moduleType, string billType, string idValue, bool autoStep = true)
        {
            bool _autoStep = autoStep;
            BaseResponse result = new BaseResponse();
            Hashtable otherData = new Hashtable();
            ModuleBase module = GetModule(moduleId);
            if (module == null)
            {
                result.msg = string.Format("无效模块{0}", moduleId);
                return result;
            }
            // The moduleType argument is ignored and derived from the module's class: 0 for
            // BaseModule, 1 otherwise.
            moduleType = (module is BaseModule) ? 0 : 1;
            module.BillType = billType.ToInt32();
            //检测是否已经审核归档
            int atStepCode = 0;
            bool stepOver = false;
            if (!string.IsNullOrEmpty(idValue))
            {
                // The id is URL-decoded only when it contains a '%'.
                if (idValue.IndexOf("%") > -1)
                {
                    idValue = System.Web.HttpUtility.UrlDecode(idValue);
                }

                module.IdValue = idValue;
                // A stored bill state overrides the requested bill type and sets the initial
                // current step and finished flag. Without a state, atStepCode starts at 0.
                BillStateEn state = GetBillState(module);
                if (state != null)
                {
                    module.BillType = state.BillType;
                    stepOver = state.Finished;
                    atStepCode = state.StepCode.ToInt32();

                    otherData.Add("atStepCode", atStepCode);
                    otherData.Add("stepover", stepOver ? 1 : 0);
                }
            }

            DataTable hisDtVal = null;
            if (!string.IsNullOrEmpty(idValue))
            {
                hisDtVal = dataImpl.GetFlowStepHis(idValue, module is BaseModule);
            }

            DataTable srouce = dataImpl.GetFlowChartData(module).ToLowerColumnName();
            // With autoStep true every step is kept. Otherwise a step is kept only if it is not
            // automatic and no history row for the same step code is marked automatic.
            var rows = srouce.Rows.Count > 0 ? srouce.Rows.Cast<DataRow>().Where(
                                row => _autoStep || (!row["autoStep"].ToBoolean()
                                              && (hisDtVal == null || hisDtVal.Rows.Count == 0
                                                    || !hisDtVal.Rows.Cast<DataRow>().Any(_r => _r.Get("stepcode").ToInt32() == row.Get("stepcode").ToInt32() && _r["autoStep"].ToBoolean())))) : null;

            // The Any check comes first because CopyToDataTable throws on an empty sequence.
            var srcDt = rows != null && rows.Any() ? rows.CopyToDataTable() : null;
            if (srcDt == null)
            {
                result.success = true;
                result.msg = "没有设置审批步骤或审批步骤都为自动审核！";
                return result;
            }

            // Automatic steps are collected from the full source, whatever the filter above kept.
            // They include steps that became automatic only in this document's history.
            var autoRows = srouce.Rows.Cast<DataRow>().Where(row => row["autoStep"].ToBoolean()
                                || hisDtVal != null && hisDtVal.Rows.Cast<DataRow>().Any(_r => _r.Get("stepcode").ToInt32() == row.Get("stepcode").ToInt32() && _r["autoStep"].ToBoolean()));
            var lastStepCode = srcDt.Rows.Cast<DataRow>().Max(row => row["stepcode"].ToInt32());
            foreach (DataRow src in srcDt.Rows)
            {
                // In the newer workflow version, next-step links are rewritten instead. In the
                // older version, each step's parent is moved past any automatic ancestors.
                if (module.NewWFVer)
                {
                    //判断下一步是否含有自审步骤
                    var nextAutoRows = FindNewWFVerNotAutoNSteps(src, autoRows);
                    if (nextAutoRows.Count > 0)
                    {
                        src["nextstepcode"] = ListUtil.SJoin(nextAutoRows, ",");
                    }
                }
                else
                {
                    //修正连续性
                    var pStepCode = FindNotAutoPCode(src, autoRows);
                    if (pStepCode != (src["pstepcode"]?.ToString() ?? ""))
                    {
                        //发现与Pstep不符合
                        src["pstepcode"] = pStepCode.ToInt32();
                    }
                }
            }

            // The current step is moved after the highest finished step. For example, if steps 100
            // and 200 are done and row 200 has NextStepCode "300,400", the current step becomes
            // 300. If neither code matches a row, the smallest step code above 300 is used.
            var hisRow = srcDt.Rows.Cast<DataRow>().Where(row => row["stepover"].ToBoolean());
            if (hisRow.Any())
            {
                atStepCode = Math.Max(atStepCode, hisRow.Max(row => row.Get("stepcode").ToInt32()));
                string[] atStepNextCode = (srcDt.Rows.Cast<DataRow>().FirstOrDefault(row => row.Get("stepcode").ToInt32() == atStepCode).Get("NextStepCode")?.ToString() ?? "").Split(',').Where(str => !string.IsNullOrEmpty(str)).ToArray();
                var atStepNextRow = atStepNextCode != null && atStepNextCode.Length > 0 ? srcDt.Rows.Cast<DataRow>().Where(row => atStepNextCode.Contains(row.Get("stepcode")?.ToString() ?? "")) : null;
                int _atStepCode = 0;
                // When NextStepCode is empty, atStepNextRow stays null and _atStepCode stays 0, so
                // the fallback below applies.
                if (atStepNextRow != null && atStepNextRow.Any())
                {
                    _atStepCode = atStepNextRow.Min(row => row.Get("stepcode").ToInt32());
                }
                else if (atStepNextRow != null)
                {
                    atStepNextRow = srcDt.Rows.Cast<DataRow>().Where(row => row.Get("stepcode").ToInt32() > atStepNextCode[0].ToInt32());
                    if (atStepNextRow.Any())
                    {
                        _atStepCode = atStepNextRow.Min(row => row.Get("stepcode").ToInt32());
                    }
                }

                // A six-digit code that starts with 999 is not kept as the current step. Its own
                // NextStepCode is followed instead, and the lowest matching step is taken. If none
                // matches, the 999 code remains.
                if (_atStepCode.ToString().Length == 6 && _atStepCode.ToString().StartsWith("999"))
                {
                    var tmps = srcDt.Rows.Cast<DataRow>().FirstOrDefault(row => row.Get("stepcode").ToInt32() == _atStepCode).Get("NextStepCode")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(tmps))
                    {
                        atStepNextCode = tmps.Split(',');
                        _atStepCode = srcDt.Rows.Cast<DataRow>().Where(row => atStepNextCode.Contains(row.Get("stepcode")?.ToString() ?? "")).Select(row => row.Get("stepcode").ToInt32()).DefaultIfEmpty(_atStepCode).Min();
                    }
                }
                else if (_atStepCode == 0)
                {
                    // When no next step is found, the current step is set 100 past the last one,
                    // for example 200 to 300.
                    _atStepCode = atStepCode + 100;
                }

                atStepCode = _atStepCode;
                // The indexer is used because the key may already have been added from the bill
                // state. A second Hashtable.Add would throw.
                otherData["atStepCode"] = atStepCode;
                otherData["atStepNextCode"] = atStepNextCode.Select(str => str.ToInt32()).ToArray();
            }
            if (module != null && !string.IsNullOrEmpty(idValue))
            {
                // Prepares module.Updrow for this document so that GetSqlUser can resolve operator
                // and browser expressions for each step against it.
                SetUpdateRow(module, "", idValue);
                var updRow = module.Updrow;
                foreach (DataRow src in srcDt.Rows)
                {
                    var operUser = dataImpl.GetSqlUser(src.Get("operoperators")?.ToString() ?? "", user.UserId, user.UserName, updRow);

                    // Users listed in the comma-separated AuditInfoNoView setting are removed from
                    // each step's operator list. The doubled commas left behind are then
                    // collapsed.
                    if (!string.IsNullOrEmpty(WebConfigUtil.Get("AuditInfoNoView", "") ?? ""))
                    {
                        string[] no = WebConfigUtil.Get("AuditInfoNoView", "").Split(',');
                        //从审批中移除
                        foreach (string str in no)
                        {
                            if (!string.IsNullOrEmpty(str))
                            {
                                operUser = string.Join(",", operUser.Split(',').Where(u => u != str));
                            }
                        }
                        operUser = operUser.Replace(",,", ",");
                    }

                    src["operUser"] = operUser;
                    src["viewUser"] = dataImpl.GetSqlUser(src.Get("operbrowsers")?.ToString() ?? "", user.UserId, user.UserName, updRow);
                }
            }

            // History, base step data and status are only returned when a document id was given.
            // Without one, the chart contains only the configured steps.
            if (!string.IsNullOrEmpty(idValue))
            {
                otherData.Add("history", hisDtVal);
                otherData.Add("hisData", dataImpl.GetBaseFlowStep(idValue, module is BaseModule));
                otherData.Add("status", dataImpl.GetFlowStepState(moduleId, idValue, module is BaseModule));
            }

            otherData.Add("newver", module.NewWFVer);
            result.data = ToFlowStepInfo(module, srcDt, hisDtVal, stepOver, atStepCode);
            result.other = otherData;
            result.success = true;
            return result;
        }

        /// <summary>
        /// Wraps each step row in a FlowStepInfo and marks as done any step that is finished or
        /// lies before atStepCode. In the older workflow, it also works out NextSteps by walking
        /// the rows in table order.
        /// </summary>
        private ArrayList ToFlowStepInfo(ModuleBase module, DataTable srouce, DataTable his, bool stepOver, int atStepCode)
        {
            ArrayList rsult = new ArrayList();
            if (module.NewWFVer)
            {
                foreach (DataRow row in srouce.Rows)
                {
                    var stepCode = DataTableUtil.Get(row, "stepcode").ToInt32();

                    var ck = DataTableUtil.Get(row, "stepover").ToBoolean() || atStepCode > stepCode;
                    FlowStepInfo info = new FlowStepInfo(row, GetAuditHisRow(stepCode, his, stepOver || ck, atStepCode));
                    rsult.Add(info);
                }
            }
            else
            {
                Dictionary<int, ArrayList> _nextSteps = new Dictionary<int, ArrayList>();

                FlowStepInfo prevInfo = null;
                foreach (DataRow row in srouce.Rows)
                {
                    var stepCode = DataTableUtil.Get(row, "stepcode").ToInt32();
                    var pStepCode = DataTableUtil.Get(row, "pStepCode").ToInt32();
                    var oversteps = DataTableUtil.Get(row, "oversteps")?.ToString()??"";
                    var ck = DataTableUtil.Get(row, "stepover").ToBoolean() || atStepCode > stepCode;
                    FlowStepInfo info = new FlowStepInfo(row, GetAuditHisRow(stepCode, his, stepOver || ck, atStepCode));
                    // A row with a parent is a branch member. Its next step is the first step code
                    // above the highest sibling under the same parent, or 999 if there is none.
                    // Its own code is appended to the NextSteps of the last top-level row.
                    if (pStepCode > 0)
                    {
                        var rRows = srouce.Rows.Cast<DataRow>().Where(r => r.Get("pStepCode").ToInt32() == pStepCode);
                        var endStepCode = (rRows != null && rRows.Any()) ? rRows.Max(r => r.Get("stepcode").ToInt32()) : 999;

                        var _nextRows = srouce.Rows.Cast<DataRow>().Where(r => r.Get("stepcode").ToInt32() > endStepCode);
                        var nextStepCode = (_nextRows != null && _nextRows.Any()) ? _nextRows.Min(r => r.Get("stepcode").ToInt32()) : 999;

                        info.NextSteps = $"{nextStepCode}";

                        // For example, with rows 100, 200 (parent 100), 300 (parent 100) and 400,
                        // steps 200 and 300 both point to 400. Step 100 collects "200,300," and is
                        // not overwritten when 400 arrives.
                        if (prevInfo != null)
                        {
                            prevInfo.NextSteps += $"{info.stepCode},";
                        }
                    }
                    else
                    {
                        // A top-level row becomes the next step of the previous top-level row only
                        // if that row has no NextSteps yet. Each top-level row then becomes the
                        // row that later branch members attach to.
                        if (prevInfo != null && string.IsNullOrEmpty(prevInfo.NextSteps))
                        {
                            prevInfo.NextSteps = $"{info.stepCode}";
                        }
                        prevInfo = info;
                    }


                    rsult.Add(info);
                }
            }
            return rsult;
        }

        /// <summary>
        /// Returns the history rows for one step, but only when history exists and the step is
        /// done. It returns null otherwise, and an empty array when a done step has no rows.
        /// </summary>
        private DataRow[] GetAuditHisRow(int stepCode, DataTable hisSource, bool stepOver, int atStepCode)
        {
            if (hisSource != null)
            {
                if (stepOver || stepCode < atStepCode)
                {
                    List<DataRow> rows = new List<DataRow>();
                    foreach (DataRow hRow in hisSource.Rows)
                    {
                        var _step = DataTableUtil.Get(hRow, "stepcode").ToInt32();
                        // The scan stops at the first row with a lower step code. It therefore
                        // returns every matching row only when the history lists higher step codes
                        // first.
                        if (_step < stepCode)
                        {
                            break;
                        }
                        if (_step == stepCode)
                        {
                            rows.Add(hRow);
                        }
                    }
                    return rows.ToArray();
                }
            }
            return null;
        }
    }
}
