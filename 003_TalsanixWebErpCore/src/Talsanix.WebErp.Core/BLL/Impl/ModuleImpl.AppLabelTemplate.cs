/*
 * Manages a module's label templates through dataImpl: listing, loading one with sample print
 * data, saving a draft, publishing it, switching it on or off, and deleting a draft. Drafts and
 * publications are both checked by AppLabelTemplateCompiler before anything is stored. Publishing
 * first decodes a sample record, then turns it into print data contexts through
 * GetAppLabelPrintDatasets and BuildWebPrintDataContext, and compiles the stored draft against
 * those contexts. Draft saving and publishing carry an expectedDraftVersion to the data layer, and
 * an empty result is reported as a concurrent change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Linq;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Interface;

namespace Talsanix.WebErp.Core.BLL.Impl
{
    public partial class ModuleImpl : OptBaseImpl, IModule
    {
        /// <summary>
        /// Returns true at the first element that is a non-empty list or dictionary. A null list,
        /// an empty list, or one holding only empty collections or other objects gives false.
        /// </summary>
        private bool HasAppLabelPrintData(System.Collections.ArrayList datasets) {
            if (datasets == null) return false;
            foreach (object item in datasets) {
                System.Collections.IList list = item as System.Collections.IList;
                if (list != null && list.Count > 0) return true;
                System.Collections.IDictionary dictionary = item as System.Collections.IDictionary;
                if (dictionary != null && dictionary.Count > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// A null record is still sent to GetPrintData, encoded as an empty Hashtable. If no
        /// non-empty dataset comes back and the record has entries, the result is replaced by one
        /// dataset holding just the record, so {id:5} becomes [[{id:5}]].
        /// </summary>
        private System.Collections.ArrayList GetAppLabelPrintDatasets(string moduleId, System.Collections.Hashtable record) {
            var datasets = GetPrintData(moduleId, JSON.Encode(record ?? new System.Collections.Hashtable()), dataImpl.IsBaseModule(moduleId), 0);
            if (!HasAppLabelPrintData(datasets) && record != null && record.Count > 0) {
                var rootDataset = new System.Collections.ArrayList();
                rootDataset.Add(record);
                datasets = new System.Collections.ArrayList();
                datasets.Add(rootDataset);
            }
            return datasets;
        }

        /// <summary>
        /// Items that are not Hashtables are skipped, so the result can hold fewer contexts than
        /// there are records, or none at all.
        /// </summary>
        private IList<System.Collections.Hashtable> BuildAppLabelDataContexts(string moduleId, System.Collections.ArrayList records) {
            var contexts = new List<System.Collections.Hashtable>();
            foreach (object item in records) {
                System.Collections.Hashtable record = item as System.Collections.Hashtable;
                if (record == null) continue;
                var datasets = GetAppLabelPrintDatasets(moduleId, record);
                contexts.Add(BuildWebPrintDataContext(datasets));
            }
            return contexts;
        }
        
        /// <summary>
        /// success is always true here; an empty template list is not treated as a failure.
        /// </summary>
        public BaseResponse GetAppLabelTemplateList(string moduleId, int menuId) {
            var response = new BaseResponse();
            response.success = true;
            response.data = dataImpl.GetAppLabelTemplates(moduleId, false);
            return response;
        }

        public BaseResponse GetAppLabelTemplate(string moduleId, int menuId, int templateId, string record) {
            var response = new BaseResponse();
            var templates = dataImpl.GetAppLabelTemplate(moduleId, templateId, false);
            // A blank record, or JSON that does not decode to a Hashtable, leaves sample null, and
            // the datasets then come only from GetPrintData.
            var sample = string.IsNullOrWhiteSpace(record) ? null : JSON.Decode(record) as System.Collections.Hashtable;
            response.success = templates != null && templates.Rows.Count > 0;
            response.data = templates;
            // Sample datasets are filled in even when no template row was found.
            response.other = GetAppLabelPrintDatasets(moduleId, sample);
            if (!response.success) response.msg = "未找到手机标签模板";
            return response;
        }

        public BaseResponse SaveAppLabelTemplateDraft(string moduleId, int templateId, string printName, int orderId, int printCount, bool visible, string content, int expectedDraftVersion, int menuId) {
            var response = new BaseResponse();
            printName = (printName ?? "").Trim();
            // The name is trimmed first, so a name of only whitespace is rejected and the
            // 100-character limit applies to the trimmed text.
            if (string.IsNullOrEmpty(printName) || printName.Length > 100) {
                response.msg = "模板名称不能为空且不能超过 100 个字符";
                return response;
            }
            if (printCount < 1 || printCount > 99) {
                response.msg = "打印份数必须在 1 到 99 之间";
                return response;
            }
            // Compiled with no data contexts and version 0, so only errors in the draft content
            // itself can block the save.
            var compileResult = AppLabelTemplateCompiler.Compile(content, null, templateId, printName, 0, printCount, false);
            if (!compileResult.Success) {
                // Null errors become empty strings before they are joined with a full-width
                // semicolon.
                response.msg = "草稿格式无效: " + string.Join("；", compileResult.Errors.Cast<object>().Select(item => item == null ? "" : item.ToString()).ToArray());
                response.data = compileResult.Errors;
                return response;
            }
            var data = dataImpl.SaveAppLabelTemplateDraft(moduleId, templateId, printName, orderId, printCount, visible, content, expectedDraftVersion, StructUtil.ToInt32(user.UserId), user.UserName);
            // A null or empty table from the data layer is taken to mean that expectedDraftVersion
            // no longer matched.
            response.success = data != null && data.Rows.Count > 0;
            response.data = data;
            if (!response.success) response.msg = "模板已被其他用户修改，请刷新后重试";
            return response;
        }

        public BaseResponse PublishAppLabelTemplate(string moduleId, int templateId, string record, int expectedDraftVersion, int menuId) {
            var response = new BaseResponse();
            if (string.IsNullOrWhiteSpace(record)) {
                response.msg = "发布前请在业务模块中选择一条样本记录";
                return response;
            }
            var data = dataImpl.GetAppLabelTemplate(moduleId, templateId, false);
            if (data == null || data.Rows.Count == 0) {
                response.msg = "未找到待发布模板";
                return response;
            }
            var row = data.Rows[0];
            // Comparing versions here stops a stale draft from being compiled. The same version is
            // passed again at publish, so a change between this check and that call still fails
            // there.
            if (StructUtil.ToInt32(DataTableUtil.Get(row, "draftVersion", null)) != expectedDraftVersion) {
                response.msg = "模板草稿版本已变化，请刷新后重试";
                return response;
            }
            var records = new System.Collections.ArrayList();
            try {
                // A decoded value that is not a Hashtable is still added.
                // BuildAppLabelDataContexts then skips it and compiles with an empty context list.
                records.Add(JSON.Decode(record));
            } catch (Exception e) {
                response.msg = "发布样本格式无效: " + e.Message;
                return response;
            }
            var dataContexts = BuildAppLabelDataContexts(moduleId, records);
            // The target version is publishedVersion plus one, so 3 becomes 4. Missing content or
            // printName become "", and a missing printCount defaults to 1.
            var compileResult = AppLabelTemplateCompiler.Compile(DataTableUtil.Get(row, "content", null) == null ? "" : DataTableUtil.Get(row, "content", null).ToString(), dataContexts, templateId, DataTableUtil.Get(row, "printName", null) == null ? "" : DataTableUtil.Get(row, "printName", null).ToString(), StructUtil.ToInt32(DataTableUtil.Get(row, "publishedVersion", null)) + 1, StructUtil.ToInt32(DataTableUtil.Get(row, "printCount", 1)), true);
            if (!compileResult.Success) {
                response.msg = "模板发布校验失败";
                response.data = compileResult.Errors;
                response.other = compileResult.Warnings;
                return response;
            }
            var publishedData = dataImpl.PublishAppLabelTemplate(moduleId, templateId, expectedDraftVersion, StructUtil.ToInt32(user.UserId), user.UserName);
            response.success = publishedData != null && publishedData.Rows.Count > 0;
            response.data = publishedData;
            // Compiler warnings are returned on both success and failure of the publish.
            response.other = compileResult.Warnings;
            if (!response.success) response.msg = "模板发布时版本已变化，请刷新后重试";
            return response;
        }

        public BaseResponse SetAppLabelTemplateEnabled(string moduleId, int menuId, int templateId, bool enabled) {
            var response = new BaseResponse();
            // Success depends only on the data layer reporting more than zero affected rows. The
            // failure message is chosen by the requested state.
            response.success = dataImpl.SetAppLabelTemplateEnabled(moduleId, templateId, enabled) > 0;
            if (!response.success) response.msg = enabled ? "模板尚未发布，不能启用" : "模板不存在或状态未变化";
            return response;
        }

        public BaseResponse DeleteAppLabelTemplateDraft(string moduleId, int menuId, int templateId) {
            var response = new BaseResponse();
            // Zero affected rows are reported as an attempt to delete a published template.
            response.success = dataImpl.DeleteAppLabelTemplateDraft(moduleId, templateId) > 0;
            if (!response.success) response.msg = "已发布模板不能删除，请改为停用";
            return response;
        }

    }
}
