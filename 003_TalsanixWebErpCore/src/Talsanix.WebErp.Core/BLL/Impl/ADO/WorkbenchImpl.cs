/*
 * Builds and saves a per-user workbench: a bootstrap payload of metric cards, tabs and shortcuts,
 * paged tab data, a settings view, and saves for layout, to-do modules and shortcuts. Shared
 * configuration and personal settings are read through one lazily created WorkbenchData. Every
 * item is filtered by module or menu permission before it is shown or accepted. Read failures are
 * caught and turned into warnings or messages that carry a reference code from LogFailure, so a
 * partial page can still be returned. Saves check the caller's ids against permitted candidates,
 * then EnsureSchema, then write with a revision whose negative result BuildSaveResponse reports as
 * a conflict.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Talsanix.Web.Core.Entities;
using Talsanix.Web.Core.Util;
using Talsanix.WebErp.Core.BLL.Data;
using Talsanix.WebErp.Core.BLL.Interface;
using Talsanix.WebErp.Core.Entities;
using Talsanix.WebErp.Core.Entities.Workbench;
using Talsanix.WebErp.Core.Util;

namespace Talsanix.WebErp.Core.BLL.Impl.ADO
{
    /// <summary>
    /// 工作台业务实现。
    /// </summary>
    public sealed class WorkbenchImpl : OptBaseImpl, IWorkbench
    {
        /// <summary>
        /// Only plain identifiers (a letter or underscore, then letters, digits or underscores) are
        /// accepted as column field names, so a configured field such as "a.b" or "x y" never
        /// becomes a column or a projected row key.
        /// </summary>
        private static readonly Regex SafeFieldName = new Regex("^[A-Za-z_][A-Za-z0-9_]*$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Backing field for the lazy workbenchData property; it stays null until first use.
        /// </summary>
        private WorkbenchData _workbenchData;
        private WorkbenchData workbenchData
        {
            get
            {
                // The data object is created on first access and reused for the rest of this
                // instance's life, taking dbOperator as it is at that moment, so it shares the
                // same database operator as the base class.
                return _workbenchData ?? (_workbenchData = new WorkbenchData { dbOperator = this.dbOperator });
            }
        }

        /// <summary>获取工作台Bootstrap数据。</summary>
        public BaseResponse GetBootstrap(string csrfToken)
        {
            BaseResponse resp = new BaseResponse();
            // The payload is fully built with empty lists up front, so even the failure return
            // below sends a complete shape with no null collections.
            WorkbenchBootstrapDto data = new WorkbenchBootstrapDto
            {
                title = "工作台",
                userName = user == null ? string.Empty : user.UserName,
                refreshedAt = DateTime.Now,
                csrfToken = csrfToken,
                cards = new List<WorkbenchItemDto>(),
                tabs = new List<WorkbenchItemDto>(),
                shortcuts = new List<WorkbenchShortcutDto>(),
                warnings = new List<WorkbenchWarningDto>()
            };

            int operatorId;
            // Without a positive numeric user id the response stays unsuccessful but still carries
            // the empty payload and the message.
            if (!TryGetOperatorId(out operatorId))
            {
                resp.msg = "当前登录人员编号无效，无法加载工作台。";
                resp.data = data;
                return resp;
            }

            // If schema setup fails, schemaReady is false; GetOrderedItems then skips personal
            // ordering and the revision read below is skipped, leaving the shared configuration in
            // use.
            bool schemaReady = TryEnsureSchema(data.warnings);
            IList<WorkbenchItemDto> items = GetOrderedItems(operatorId, schemaReady, data.warnings);
            IDictionary<string, string> countSqls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Count SQL is keyed by module id; if it cannot be read, the empty dictionary stays in
            // place, cards still render without counts, and only one warning is added.
            try { countSqls = workbenchData.GetCountSqlByModule(); }
            catch (Exception ex)
            {
                AddWarning(data.warnings, "cards", "指标配置暂时不可用。", LogFailure("读取指标配置", ex));
            }

            foreach (WorkbenchItemDto item in items)
            {
                // Launch info is filled for every ordered item, cards and tabs alike, before they
                // are sorted into their lists.
                PrepareLaunchInfo(item);
                // Only the first four card items in the ordered list are kept; later cards, and
                // items of any other type than card or tab, are dropped.
                if (item.itemType == "card" && data.cards.Count < 4)
                {
                    // A count is run only when the card asks for it, has a module id, and that
                    // module has a count SQL entry; otherwise count is left as set by the data
                    // layer.
                    if (item.countEnabled && !string.IsNullOrEmpty(item.moduleId)
                        && countSqls.ContainsKey(item.moduleId))
                    {
                        try
                        {
                            item.count = workbenchData.ExecuteMetricSql(countSqls[item.moduleId], user);
                        }
                        catch (Exception ex)
                        {
                            // A failing metric does not fail the page: the card shows 0 and
                            // carries the logged reference so the failure can be traced.
                            item.count = 0;
                            item.errorReference = LogFailure("指标 " + item.id, ex);
                        }
                    }
                    data.cards.Add(item);
                }
                else if (item.itemType == "tab")
                {
                    data.tabs.Add(item);
                }
            }

            // Shortcuts are loaded whether or not the schema is ready; LoadShortcuts handles its
            // own failures with a warning.
            data.shortcuts = LoadShortcuts(operatorId, data.warnings);
            if (schemaReady)
            {
                try { data.revision = workbenchData.GetCurrentRevision(operatorId); }
                catch (Exception ex)
                {
                    AddWarning(data.warnings, "settings", "个人设置版本暂时不可用。", LogFailure("读取个人版本", ex));
                }
            }

            // Reaching this point counts as success even when warnings were collected; the caller
            // reads data.warnings to learn which parts fell back.
            resp.success = true;
            resp.data = data;
            return resp;
        }

        /// <summary>获取单个页签数据。</summary>
        public BaseResponse GetTabData(int tabId, int page, int pageSize)
        {
            BaseResponse resp = new BaseResponse();
            // Rejects non-positive tab ids or pages and page sizes outside 1 to 100 before any
            // database work.
            if (tabId <= 0 || page < 1 || pageSize < 1 || pageSize > 100)
            {
                resp.msg = "页签或分页参数无效。";
                return resp;
            }

            WorkbenchItemDto tab;
            try
            {
                // The tab is looked up among shared items, not the personal layout, so any
                // configured tab id can be requested, subject to the permission check below.
                tab = workbenchData.GetSharedItems()
                    .FirstOrDefault(item => item.itemType == "tab" && item.id == tabId);
            }
            catch (Exception ex)
            {
                string reference = LogFailure("解析页签", ex);
                resp.msg = "工作台页签配置暂时不可用（" + reference + "）。";
                return resp;
            }
            if (tab == null || string.IsNullOrEmpty(tab.moduleId))
            {
                resp.msg = "页签不存在或未配置模块。";
                return resp;
            }
            // Permission is checked against the tab's module, so a user cannot fetch data for a
            // tab that GetOrderedItems would have hidden.
            if (!CanAccessModule(tab.moduleId))
            {
                resp.msg = "当前用户无权访问该页签。";
                return resp;
            }

            WorkbenchTabDataDto data = new WorkbenchTabDataDto
            {
                tabId = tabId,
                moduleId = tab.moduleId,
                page = page,
                pageSize = pageSize,
                columns = new List<WorkbenchColumnDto>(),
                rows = new List<Hashtable>(),
                actions = new List<WorkbenchActionDto>(),
                warnings = new List<WorkbenchWarningDto>()
            };

            try
            {
                // A separate module object carries the requested page and page size plus this
                // instance's database operator and request handler.
                WorkbenchModuleImpl module = CreateModuleImpl(page, pageSize);
                BaseResponse rawData = module.GetWorkbenchData(tab.moduleId);
                // A module-level failure is logged with its own message wrapped in an exception so
                // it gets a reference code, and the empty payload is still returned.
                if (!rawData.success)
                {
                    string reference = LogFailure("页签模块返回失败 " + tabId,
                        new InvalidOperationException(rawData.msg ?? "Module data request failed."));
                    resp.msg = "该页签暂时加载失败（" + reference + "）。";
                    resp.data = data;
                    return resp;
                }
                // Rows are projected onto the configured columns, so only whitelisted fields leave
                // this method; if no columns load, the rows come back empty.
                IList<Hashtable> rows = ToRows(rawData.data);
                data.total = rawData.tot;
                data.columns = LoadColumns(tab.moduleId, data.warnings);
                data.rows = ProjectRows(rows, data.columns);
                data.actions = LoadActions(module, tab.moduleId, data.warnings);
                resp.success = true;
                resp.tot = data.total;
                resp.data = data;
            }
            catch (Exception ex)
            {
                // Any exception in the loading steps leaves whatever parts of data were already
                // filled, adds a tab warning, and returns an unsuccessful response.
                string reference = LogFailure("页签数据 " + tabId, ex);
                AddWarning(data.warnings, "tab", "该页签暂时加载失败。", reference);
                resp.msg = "该页签暂时加载失败（" + reference + "）。";
                resp.data = data;
            }
            return resp;
        }

        /// <summary>获取工作台设置状态。</summary>
        public BaseResponse GetSettings()
        {
            BaseResponse resp = new BaseResponse();
            int operatorId;
            if (!TryGetOperatorId(out operatorId))
            {
                resp.msg = "当前登录人员编号无效。";
                return resp;
            }

            WorkbenchSettingsDto data = new WorkbenchSettingsDto
            {
                cards = new List<WorkbenchItemDto>(),
                tabs = new List<WorkbenchItemDto>(),
                todoModules = new List<WorkbenchTodoModuleDto>(),
                shortcutMenus = new List<WorkbenchMenuOptionDto>(),
                warnings = new List<WorkbenchWarningDto>()
            };
            // Mirrors GetBootstrap's ordering so the settings screen lists items in the order the
            // user currently sees, but without counts or launch info.
            bool schemaReady = TryEnsureSchema(data.warnings);
            IList<WorkbenchItemDto> items = GetOrderedItems(operatorId, schemaReady, data.warnings);
            // The same four-card cap as in GetBootstrap applies here.
            data.cards = items.Where(item => item.itemType == "card").Take(4).ToList();
            data.tabs = items.Where(item => item.itemType == "tab").ToList();
            if (schemaReady)
            {
                try { data.revision = workbenchData.GetCurrentRevision(operatorId); }
                catch (Exception ex)
                {
                    AddWarning(data.warnings, "settings", "个人设置版本暂时不可用。", LogFailure("设置版本", ex));
                }
            }
            // To-do and shortcut sections catch their own failures, so the response is still
            // marked successful with warnings.
            LoadTodoSettings(operatorId, data);
            LoadShortcutSettings(operatorId, data);
            resp.success = true;
            resp.data = data;
            return resp;
        }

        /// <summary>保存布局。</summary>
        public BaseResponse SaveLayout(string cardIds, string tabIds, long revision)
        {
            BaseResponse resp = new BaseResponse();
            int operatorId;
            IList<int> parsedCards, parsedTabs;
            // Ids come in as comma-separated text; at most 4 distinct cards and 64 distinct tabs
            // are accepted, and a negative revision is rejected. Empty strings parse as empty
            // lists.
            if (!TryGetOperatorId(out operatorId)
                || !TryParseIntIds(cardIds, 4, out parsedCards)
                || !TryParseIntIds(tabIds, 64, out parsedTabs)
                || revision < 0)
            {
                resp.msg = "布局参数无效。";
                return resp;
            }

            try
            {
                IList<WorkbenchItemDto> candidates = workbenchData.GetSharedItems();
                // Candidate cards are those in shared configuration that either have no module or
                // whose module the user can access; the same rule as GetOrderedItems.
                HashSet<int> allowedCards = new HashSet<int>(candidates
                    .Where(item => item.itemType == "card"
                        && (string.IsNullOrEmpty(item.moduleId) || CanAccessModule(item.moduleId)))
                    .Select(item => item.id));
                HashSet<int> allowedTabs = new HashSet<int>(candidates
                    .Where(item => item.itemType == "tab"
                        && (string.IsNullOrEmpty(item.moduleId) || CanAccessModule(item.moduleId)))
                    .Select(item => item.id));
                // One unknown or forbidden id rejects the whole request, so a partial layout is
                // never saved.
                if (parsedCards.Any(id => !allowedCards.Contains(id))
                    || parsedTabs.Any(id => !allowedTabs.Contains(id)))
                {
                    resp.msg = "布局包含无效项目。";
                    return resp;
                }

                // EnsureSchema is called directly here, not through TryEnsureSchema, so a schema
                // failure reaches the catch below and is reported as a save failure.
                workbenchData.EnsureSchema();
                // The data layer gets the revision the client last saw; a negative return is
                // treated by BuildSaveResponse as an edit conflict.
                long current = workbenchData.SaveLayout(operatorId, parsedCards, parsedTabs, revision);
                return BuildSaveResponse(current, operatorId);
            }
            catch (Exception ex)
            {
                string reference = LogFailure("保存布局", ex);
                resp.msg = "布局保存失败（" + reference + "）。";
                return resp;
            }
        }

        /// <summary>保存待办模块。</summary>
        public BaseResponse SaveTodoModules(string moduleIds, long revision)
        {
            BaseResponse resp = new BaseResponse();
            int operatorId;
            IList<string> parsedIds;
            // Module ids are strings: at most 64 distinct ones, each up to 100 characters with no
            // control characters, compared case-insensitively.
            if (!TryGetOperatorId(out operatorId)
                || !TryParseStringIds(moduleIds, 64, out parsedIds)
                || revision < 0)
            {
                resp.msg = "待办模块参数无效。";
                return resp;
            }

            try
            {
                // Allowed modules are the trimmed, non-empty ids from the to-do candidate rows
                // that the user can access, compared case-insensitively to match the parsing
                // rules.
                HashSet<string> allowed = new HashSet<string>(workbenchData.GetTodoCandidates().Rows
                    .Cast<DataRow>().Select(row => (DataTableUtil.Get(row, "ModuleId") ?? "").ToString().Trim())
                    .Where(id => !string.IsNullOrEmpty(id) && CanAccessModule(id)),
                    StringComparer.OrdinalIgnoreCase);
                if (parsedIds.Any(module => !allowed.Contains(module)))
                {
                    resp.msg = "待办模块包含无效或越权项目。";
                    return resp;
                }
                workbenchData.EnsureSchema();
                return BuildSaveResponse(workbenchData.SaveTodoModules(operatorId, parsedIds, revision), operatorId);
            }
            catch (Exception ex)
            {
                string reference = LogFailure("保存待办模块", ex);
                resp.msg = "待办模块保存失败（" + reference + "）。";
                return resp;
            }
        }

        /// <summary>保存快捷方式。</summary>
        public BaseResponse SaveShortcuts(string menuIds, long revision)
        {
            BaseResponse resp = new BaseResponse();
            int operatorId;
            IList<int> parsedIds;
            // Up to 16 distinct positive menu ids; the same cap is applied when shortcuts are read
            // back.
            if (!TryGetOperatorId(out operatorId)
                || !TryParseIntIds(menuIds, 16, out parsedIds)
                || revision < 0)
            {
                resp.msg = "快捷方式参数无效或超过 16 项。";
                return resp;
            }
            try
            {
                // Candidates are fetched per operator and kept only when the menu id is positive
                // and the user holds that menu's permission.
                HashSet<int> candidates = new HashSet<int>(workbenchData.GetShortcutCandidates(operatorId).Rows
                    .Cast<DataRow>().Select(row => StructUtil.ToInt32(DataTableUtil.Get(row, "MenuId")))
                    .Where(id => id > 0 && CanAccessMenu(id)));
                if (parsedIds.Any(menuId => !candidates.Contains(menuId)))
                {
                    resp.msg = "快捷方式包含无效或越权菜单。";
                    return resp;
                }
                workbenchData.EnsureSchema();
                return BuildSaveResponse(workbenchData.SaveShortcuts(operatorId, parsedIds, revision), operatorId);
            }
            catch (Exception ex)
            {
                string reference = LogFailure("保存快捷方式", ex);
                resp.msg = "快捷方式保存失败（" + reference + "）。";
                return resp;
            }
        }

        /// <summary>
        /// Returns shared items the user can access, ordered by the personal layout where present.
        /// If shared configuration cannot be read, an empty list is returned with a warning.
        /// </summary>
        private IList<WorkbenchItemDto> GetOrderedItems(int operatorId, bool schemaReady,
            IList<WorkbenchWarningDto> warnings)
        {
            IList<WorkbenchItemDto> shared;
            try { shared = workbenchData.GetSharedItems(); }
            catch (Exception ex)
            {
                AddWarning(warnings, "configuration", "工作台共享配置尚未部署或不可用。", LogFailure("读取共享配置", ex));
                return new List<WorkbenchItemDto>();
            }
            // Personal order is keyed by "itemType:id" text, so a card and a tab with the same
            // numeric id keep separate positions.
            IDictionary<string, int> personal = new Dictionary<string, int>();
            if (schemaReady)
            {
                try { personal = workbenchData.GetLayoutOrder(operatorId); }
                catch (Exception ex)
                {
                    AddWarning(warnings, "layout", "个人排序暂时不可用，已使用共享顺序。",
                        LogFailure("读取个人排序", ex));
                }
            }
            // Items with a personal position come first, ordered by that position; the rest follow
            // in shared orderId order, with orderId and then id breaking ties. Example: personal
            // {"card:7":0,"card:3":1} with cards 3 (orderId 10), 7 (orderId 20) and 9 (orderId 5)
            // gives 7, 3, 9.
            return shared.Where(item => string.IsNullOrEmpty(item.moduleId) || CanAccessModule(item.moduleId))
                .OrderBy(item => personal.ContainsKey(item.itemType + ":" + item.id) ? 0 : 1)
                .ThenBy(item => personal.ContainsKey(item.itemType + ":" + item.id) ? personal[item.itemType + ":" + item.id] : item.orderId)
                .ThenBy(item => item.orderId)
                .ThenBy(item => item.id)
                .ToList();
        }

        /// <summary>
        /// Reads the user's saved shortcuts, skips rows without a positive menu id or permission,
        /// and returns at most 16 of the rest in data order. A read failure yields the rows
        /// gathered so far plus a warning.
        /// </summary>
        private IList<WorkbenchShortcutDto> LoadShortcuts(int operatorId, IList<WorkbenchWarningDto> warnings)
        {
            List<WorkbenchShortcutDto> result = new List<WorkbenchShortcutDto>();
            try
            {
                foreach (DataRow row in workbenchData.GetShortcutRows(operatorId).Rows)
                {
                    int menuId = StructUtil.ToInt32(DataTableUtil.Get(row, "MenuId"));
                    if (menuId <= 0 || !CanAccessMenu(menuId)) continue;
                    string dll = (DataTableUtil.Get(row, "DllName") ?? "").ToString();
                    string href = (DataTableUtil.Get(row, "Href") ?? "").ToString();
                    // Only an absolute http or https address is treated as a link; for anything
                    // else href is blanked and a plugin name is derived from DllName instead.
                    bool isUrl = IsSafeHttpUrl(href);
                    bool urlPlugin;
                    string moduleName = isUrl ? string.Empty : SystemMenu.ConvertToModuleName(dll, 1, out urlPlugin);
                    result.Add(new WorkbenchShortcutDto
                    {
                        id = StructUtil.ToInt32(DataTableUtil.Get(row, "ID")),
                        menuId = menuId,
                        subSystemId = StructUtil.ToInt32(DataTableUtil.Get(row, "SubSystemId")),
                        orderId = StructUtil.ToInt32(DataTableUtil.Get(row, "OrderId")),
                        title = (DataTableUtil.Get(row, "Title") ?? "").ToString(),
                        moduleId = (DataTableUtil.Get(row, "ModuleId") ?? "").ToString(),
                        dllName = dll,
                        pluginName = moduleName,
                        href = isUrl ? href : string.Empty,
                        isUrl = isUrl,
                        serverId = StructUtil.ToInt32(DataTableUtil.Get(row, "ServerId"))
                    });
                }
            }
            catch (Exception ex)
            {
                AddWarning(warnings, "shortcuts", "常用功能暂时不可用。", LogFailure("读取快捷方式", ex));
            }
            return result.Take(16).ToList();
        }

        /// <summary>
        /// Lists every accessible to-do candidate module with a flag telling whether the user has
        /// already selected it; candidate rows with blank module ids are skipped.
        /// </summary>
        private void LoadTodoSettings(int operatorId, WorkbenchSettingsDto dto)
        {
            try
            {
                ISet<string> selected = workbenchData.GetSelectedTodoModules(operatorId);
                foreach (DataRow row in workbenchData.GetTodoCandidates().Rows)
                {
                    string module = (DataTableUtil.Get(row, "ModuleId") ?? "").ToString().Trim();
                    if (string.IsNullOrEmpty(module) || !CanAccessModule(module)) continue;
                    dto.todoModules.Add(new WorkbenchTodoModuleDto
                    {
                        moduleId = module,
                        title = (DataTableUtil.Get(row, "Title") ?? "").ToString(),
                        selected = selected.Contains(module)
                    });
                }
            }
            catch (Exception ex)
            {
                AddWarning(dto.warnings, "todo", "待办模块设置暂时不可用。", LogFailure("读取待办设置", ex));
            }
        }

        /// <summary>
        /// Builds the shortcut picker: every accessible candidate menu, marked as selected when the
        /// user already has a shortcut for it, with selected ones first.
        /// </summary>
        private void LoadShortcutSettings(int operatorId, WorkbenchSettingsDto dto)
        {
            try
            {
                // If the user's saved rows repeat a menu id, only the row with the lowest OrderId
                // is kept, so ToDictionary cannot fail on a duplicate key.
                Dictionary<int, DataRow> selectedRows = workbenchData.GetShortcutRows(operatorId).Rows
                    .Cast<DataRow>()
                    .Where(row => StructUtil.ToInt32(DataTableUtil.Get(row, "MenuId")) > 0)
                    .GroupBy(row => StructUtil.ToInt32(DataTableUtil.Get(row, "MenuId")))
                    .ToDictionary(group => group.Key, group => group
                        .OrderBy(row => StructUtil.ToInt32(DataTableUtil.Get(row, "OrderId"))).First());
                foreach (DataRow row in workbenchData.GetShortcutCandidates(operatorId).Rows)
                {
                    int menuId = StructUtil.ToInt32(DataTableUtil.Get(row, "MenuId"));
                    if (menuId <= 0 || !CanAccessMenu(menuId)) continue;
                    DataRow selectedRow;
                    bool selected = selectedRows.TryGetValue(menuId, out selectedRow);
                    dto.shortcutMenus.Add(new WorkbenchMenuOptionDto
                    {
                        menuId = menuId,
                        title = selected && !string.IsNullOrWhiteSpace(DataTableUtil.Get(selectedRow, "Title")?.ToString() ?? "")
                            ? (DataTableUtil.Get(selectedRow, "Title") ?? "").ToString()
                            : (DataTableUtil.Get(row, "Title") ?? "").ToString(),
                        moduleId = (DataTableUtil.Get(row, "ModuleId") ?? "").ToString(),
                        dllName = (DataTableUtil.Get(row, "DllName") ?? "").ToString(),
                        orderId = selected
                            ? StructUtil.ToInt32(DataTableUtil.Get(selectedRow, "OrderId"))
                            : StructUtil.ToInt32(DataTableUtil.Get(row, "OrderId")),
                        selected = selected
                    });
                }
                // Final order: selected first, then by orderId, then alphabetically by title.
                dto.shortcutMenus = dto.shortcutMenus.OrderBy(item => item.selected ? 0 : 1)
                    .ThenBy(item => item.orderId).ThenBy(item => item.title).ToList();
            }
            catch (Exception ex)
            {
                AddWarning(dto.warnings, "shortcuts", "快捷方式设置暂时不可用。", LogFailure("读取快捷设置", ex));
            }
        }

        /// <summary>
        /// Reads the user's column settings for a module and keeps each valid, distinct field name
        /// once. The fallback flag separates a read failure from a module that simply has no usable
        /// columns, so the matching warning is added.
        /// </summary>
        private IList<WorkbenchColumnDto> LoadColumns(string moduleId, IList<WorkbenchWarningDto> warnings)
        {
            List<WorkbenchColumnDto> columns = new List<WorkbenchColumnDto>();
            bool fallback = false;
            try
            {
                foreach (DataRow row in workbenchData.GetModuleColumns(moduleId, user.UserName).Rows)
                {
                    string field = (DataTableUtil.Get(row, "fieldname") ?? "").ToString().Trim();
                    // Fields that fail the identifier pattern, or repeat an earlier field ignoring
                    // case, are skipped; the first occurrence wins.
                    if (!SafeFieldName.IsMatch(field) || columns.Any(column =>
                        string.Equals(column.dataIndex, field, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    int width = StructUtil.ToInt32(DataTableUtil.Get(row, "width"));
                    columns.Add(new WorkbenchColumnDto
                    {
                        dataIndex = field,
                        text = FirstValue(row, "username1", "sysname", "fieldcaption", "caption", "title", "text", "fieldname"),
                        width = Math.Max(70, Math.Min(width <= 0 ? 120 : width, 500)),
                        orderId = StructUtil.ToInt32(DataTableUtil.Get(row, "orderid")),
                        align = NormalizeAlign(FirstValue(row, "dataAlign", "DataAlignment", "align")),
                        format = FirstValue(row, "DataFormat", "format")
                    });
                }
            }
            catch (Exception ex)
            {
                fallback = true;
                AddWarning(warnings, "columns", "列配置读取失败，页签数据已隐藏。", LogFailure("读取列配置", ex));
            }
            if (!fallback && columns.Count == 0)
            {
                AddWarning(warnings, "columns", "该页签未配置可展示列，数据已隐藏。", string.Empty);
            }
            // Columns are sorted by orderId and then field name, so columns with equal orderId
            // keep a stable order.
            return columns.OrderBy(column => column.orderId).ThenBy(column => column.dataIndex).ToList();
        }

        /// <summary>
        /// Copies into each output row only the configured column fields, found case-insensitively;
        /// fields not configured are dropped and missing fields are set to null. With no columns an
        /// empty list is returned, which hides the data.
        /// </summary>
        private static IList<Hashtable> ProjectRows(IList<Hashtable> rows, IList<WorkbenchColumnDto> columns)
        {
            List<Hashtable> projected = new List<Hashtable>();
            if (rows == null || columns == null || columns.Count == 0) return projected;
            foreach (Hashtable source in rows)
            {
                // The output row uses a case-insensitive comparer, so the client can read a field
                // under any casing of its dataIndex.
                Hashtable item = new Hashtable(StringComparer.OrdinalIgnoreCase);
                foreach (WorkbenchColumnDto column in columns)
                {
                    object value = null;
                    // The source Hashtable may have keys in any casing, so its entries are scanned
                    // linearly instead of using a direct lookup.
                    foreach (DictionaryEntry entry in source)
                    {
                        if (string.Equals((entry.Key ?? "").ToString(), column.dataIndex,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            value = entry.Value;
                            break;
                        }
                    }
                    item[column.dataIndex] = value;
                }
                projected.Add(item);
            }
            return projected;
        }

        /// <summary>
        /// Turns the module's right-click menu entries into action DTOs by reading their properties
        /// by name through reflection, skipping entries without a positive mid. A non-enumerable
        /// result yields no actions.
        /// </summary>
        private IList<WorkbenchActionDto> LoadActions(ModuleImpl module, string moduleId,
            IList<WorkbenchWarningDto> warnings)
        {
            List<WorkbenchActionDto> actions = new List<WorkbenchActionDto>();
            try
            {
                List<object> messages = new List<object>();
                object raw = module.GetRightMenu(moduleId, 0, ref messages, "toolClick");
                IEnumerable items = raw as IEnumerable;
                if (items == null) return actions;
                foreach (object source in items)
                {
                    int id = StructUtil.ToInt32(GetProperty(source, "mid"));
                    if (id <= 0) continue;
                    actions.Add(new WorkbenchActionDto
                    {
                        id = id,
                        text = (GetProperty(source, "text") ?? "").ToString(),
                        icon = (GetProperty(source, "icon") ?? "").ToString(),
                        actionType = StructUtil.ToInt32(GetProperty(source, "actiontype")),
                        needRecord = StructUtil.ToBoolean(GetProperty(source, "needRec")),
                        multi = StructUtil.ToBoolean(GetProperty(source, "multi")),
                        refreshAfterExecute = StructUtil.ToInt32(GetProperty(source, "ifRefresh")) != 0
                    });
                }
            }
            catch (Exception ex)
            {
                AddWarning(warnings, "actions", "页签操作配置暂时不可用。", LogFailure("读取页签操作", ex));
            }
            return actions;
        }

        private WorkbenchModuleImpl CreateModuleImpl(int page, int pageSize)
        {
            return new WorkbenchModuleImpl
            {
                dbOperator = this.dbOperator,
                ReqHandler = this.ReqHandler,
                currPage = page,
                pageSize = pageSize
            };
        }

        /// <summary>
        /// Runs schema setup and reports whether personal storage can be used; a failure is logged
        /// and turned into a migration warning rather than thrown.
        /// </summary>
        private bool TryEnsureSchema(IList<WorkbenchWarningDto> warnings)
        {
            try { workbenchData.EnsureSchema(); return true; }
            catch (Exception ex)
            {
                AddWarning(warnings, "migration", "个人布局存储尚未就绪，当前使用共享配置。", LogFailure("工作台迁移", ex));
                return false;
            }
        }

        /// <summary>
        /// Administrators see every module; other users need access to at least one menu linked to
        /// the module. A lookup failure denies access.
        /// </summary>
        private bool CanAccessModule(string moduleId)
        {
            if (IsAdministrator()) return true;
            try { return workbenchData.GetMenuIdsForModule(moduleId).Any(CanAccessMenu); }
            catch { return false; }
        }

        private bool CanAccessMenu(int menuId)
        {
            // A menu is allowed when the permission check returns a non-empty result for the
            // user's permission string and the menu id.
            return IsAdministrator() || (user != null
                && !string.IsNullOrEmpty(PublicUtil.CheckPurview(user, user.PurviewStr, menuId.ToString() ?? "")));
        }

        private bool IsAdministrator()
        {
            // Administrator status is decided by comparing the user name with a fixed name,
            // ignoring case.
            return user != null && string.Equals(user.UserName, "管理员", StringComparison.OrdinalIgnoreCase);
        }

        private void PrepareLaunchInfo(WorkbenchItemDto item)
        {
            // Items of executeType 2 whose dllName is an http or https address launch as a link
            // and get no plugin name.
            if (item.executeType == 2 && IsSafeHttpUrl(item.dllName))
            {
                item.isUrl = true;
                return;
            }
            if (string.IsNullOrEmpty(item.dllName)) return;
            bool isUrl;
            item.pluginName = SystemMenu.ConvertToModuleName(item.dllName, 1, out isUrl);
            // For other items the converter decides whether the target is a URL, but isUrl is only
            // set when dllName is also an absolute http or https address.
            item.isUrl = isUrl && IsSafeHttpUrl(item.dllName);
        }

        /// <summary>
        /// A negative revision from a save means the stored revision moved since the client read
        /// it. The response then carries conflict = true and the current revision, or 0 if that
        /// cannot be read, so the client can refresh.
        /// </summary>
        private BaseResponse BuildSaveResponse(long revision, int operatorId)
        {
            if (revision < 0)
            {
                long current = 0;
                try { current = workbenchData.GetCurrentRevision(operatorId); } catch { }
                return new BaseResponse
                {
                    success = false,
                    msg = "配置已被其他页面修改，请刷新后重试。",
                    data = new WorkbenchSaveResultDto { revision = current, conflict = true }
                };
            }
            return new BaseResponse
            {
                success = true,
                data = new WorkbenchSaveResultDto { revision = revision, conflict = false }
            };
        }

        private bool TryGetOperatorId(out int operatorId)
        {
            operatorId = 0;
            // Succeeds only for a logged-in user whose UserId parses as a positive integer;
            // operatorId stays 0 otherwise.
            return user != null && int.TryParse(user.UserId, out operatorId) && operatorId > 0;
        }

        /// <summary>
        /// Parses comma-separated positive integers, removing duplicates while keeping first-seen
        /// order. Any non-number or non-positive part fails the whole parse. Example with maximum
        /// 4: "3, 5,3" gives [3,5]; "3,x" fails; five distinct ids fail.
        /// </summary>
        private static bool TryParseIntIds(string value, int maximum, out IList<int> result)
        {
            List<int> ids = new List<int>();
            result = ids;
            if (string.IsNullOrWhiteSpace(value)) return true;
            foreach (string part in value.Split(','))
            {
                int id;
                if (!int.TryParse(part.Trim(), out id) || id <= 0) return false;
                if (!ids.Contains(id)) ids.Add(id);
                // The check comes after adding, so exactly maximum distinct ids are allowed and
                // duplicates never count against the limit.
                if (ids.Count > maximum) return false;
            }
            return true;
        }

        /// <summary>
        /// String version of TryParseIntIds: parts are trimmed, empty parts fail, duplicates are
        /// found ignoring case, and the first spelling seen is kept.
        /// </summary>
        private static bool TryParseStringIds(string value, int maximum, out IList<string> result)
        {
            List<string> ids = new List<string>();
            result = ids;
            if (string.IsNullOrWhiteSpace(value)) return true;
            foreach (string part in value.Split(','))
            {
                string id = part.Trim();
                if (string.IsNullOrEmpty(id) || id.Length > 100 || HasControlCharacter(id)) return false;
                if (!ids.Contains(id, StringComparer.OrdinalIgnoreCase)) ids.Add(id);
                if (ids.Count > maximum) return false;
            }
            return true;
        }

        private static bool HasControlCharacter(string value)
        {
            for (int i = 0; i < value.Length; i++) if (char.IsControl(value[i])) return true;
            return false;
        }

        /// <summary>
        /// A string is excluded because it is itself an IEnumerable of characters; any element that
        /// is not a Hashtable is dropped.
        /// </summary>
        private static IList<Hashtable> ToRows(object data)
        {
            List<Hashtable> rows = new List<Hashtable>();
            IEnumerable enumerable = data as IEnumerable;
            if (enumerable == null || data is string) return rows;
            foreach (object row in enumerable)
            {
                Hashtable hash = row as Hashtable;
                if (hash != null) rows.Add(hash);
            }
            return rows;
        }

        /// <summary>
        /// Returns the first non-blank value among the named columns in the order given, or an
        /// empty string when all are blank.
        /// </summary>
        private static string FirstValue(DataRow row, params string[] names)
        {
            foreach (string name in names)
            {
                string value = (DataTableUtil.Get(row, name) ?? "").ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        private static string NormalizeAlign(string value)
        {
            string align = (value ?? string.Empty).Trim().ToLowerInvariant();
            // Only "center" and "right" survive, in lower case after trimming; " Right" becomes
            // "right" and any other value becomes "left".
            return (align == "center" || align == "right") ? align : "left";
        }

        /// <summary>
        /// Reads a public instance property by name, ignoring case, so anonymous objects and typed
        /// menu entries work alike; a missing property yields null.
        /// </summary>
        private static object GetProperty(object target, string name)
        {
            if (target == null) return null;
            var property = target.GetType().GetProperty(name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.IgnoreCase);
            return property == null ? null : property.GetValue(target, null);
        }

        /// <summary>
        /// Accepts only absolute http or https URIs; relative paths and other schemes are rejected.
        /// </summary>
        private static bool IsSafeHttpUrl(string value)
        {
            Uri url;
            return Uri.TryCreate(value, UriKind.Absolute, out url)
                && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps);
        }

        private static void AddWarning(IList<WorkbenchWarningDto> warnings, string area, string message, string reference)
        {
            warnings.Add(new WorkbenchWarningDto { area = area, message = message, reference = reference });
        }

        /// <summary>
        /// Creates a short reference ("WB-" plus 12 uppercase hex characters from a new GUID), logs
        /// the area, user id and full exception under it, and returns it so the user-facing message
        /// can quote the same code.
        /// </summary>
        private string LogFailure(string area, Exception exception)
        {
            string reference = "WB-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            try
            {
                SysLog("关联编号=" + reference + ";区域=" + area + ";人员="
                    + (user == null ? "" : user.UserId) + ";异常=" + exception, "v8工作台异常");
            }
            catch { } // 日志失败不能遮蔽原始业务异常。
            return reference;
        }
    }
}
