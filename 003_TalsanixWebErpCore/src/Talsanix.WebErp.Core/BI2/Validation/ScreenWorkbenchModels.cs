/*
 * Normalizes screen-list queries and screen names, throwing BigScreenValidationException for bad
 * input. Normalize fills defaults (state all, sort by updatedAt, descending) and returns a new
 * command, leaving the input untouched.
 */
using System;
using Talsanix.WebErp.Core.BI2.Contracts;

namespace Talsanix.WebErp.Core.BI2.Validation {
    public static class ScreenWorkbenchPolicy {
        public static QueryScreensCommand Normalize(QueryScreensCommand command) {
            command = command ?? new QueryScreensCommand();
            string search = (command.Search ?? string.Empty).Trim();
            if (search.Length > 200) throw new BigScreenValidationException("搜索名称长度不能超过 200 个字符。");
            // State and direction are trimmed and lowercased, so " Draft " is stored as "draft".
            string state = (command.State ?? "all").Trim().ToLowerInvariant();
            if (state != "all" && state != "draft" && state != "published" && state != "archived") throw new BigScreenValidationException("大屏状态筛选值无效。");
            string sortBy = (command.SortBy ?? "updatedAt").Trim();
            if (!string.Equals(sortBy, "updatedAt", StringComparison.OrdinalIgnoreCase) && !string.Equals(sortBy, "name", StringComparison.OrdinalIgnoreCase)) throw new BigScreenValidationException("大屏排序字段无效。");
            string direction = (command.SortDirection ?? "desc").Trim().ToLowerInvariant();
            if (direction != "asc" && direction != "desc") throw new BigScreenValidationException("大屏排序方向无效。");
            // Zero or negative page becomes 1 and pageSize becomes 12; pageSize 150 throws rather
            // than being clamped.
            int page = command.Page <= 0 ? 1 : command.Page;
            int pageSize = command.PageSize <= 0 ? 12 : command.PageSize;
            if (pageSize > 100) throw new BigScreenValidationException("每页最多返回 100 个大屏。");
            return new QueryScreensCommand {
                Search = search,
                State = state,
                SortBy = string.Equals(sortBy, "name", StringComparison.OrdinalIgnoreCase) ? "name" : "updatedAt",
                SortDirection = direction,
                Page = page,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// Returns the trimmed name; it must be 1 to 200 characters after trimming, so all-space
        /// input throws.
        /// </summary>
        public static string RequireName(string name) {
            string value = (name ?? string.Empty).Trim();
            if (value.Length == 0 || value.Length > 200) throw new BigScreenValidationException("大屏名称长度必须为 1–200 个字符。");
            return value;
        }
    }
}
