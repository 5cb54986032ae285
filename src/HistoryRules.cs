/*
 * Holds history-page rules with no UI types: a case-insensitive keyword filter over a row's file
 * name and folder, and the mapping from a history limit setting to a database row cap.
 */
using System;

namespace BatchPrintCN
{
    /// <summary>历史页的纯规则：不引用任何界面类型，离开窗口也能调用与测试。</summary>
    internal static class HistoryRules
    {
        /// <summary>关键字命中文件名或所在文件夹；空关键字全部命中。</summary>
        public static bool SearchMatch(SqliteStore.HistoryRow row, string kw)
        {
            // The empty-keyword check runs before the null check, so a null row still matches when
            // there is no keyword.
            if (string.IsNullOrEmpty(kw)) return true;
            if (row == null) return false;
            return (row.Name ?? "").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                || (row.Folder ?? "").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>档位 → 查库行数上限。最近十天不限条数（由时间窗口收口，-1 = 不加 LIMIT）；不显示 = 0；
        /// 认不出的档位（老设置「无限制」）回落 200。</summary>
        public static int LimitRows(HistoryLimit limit)
        {
            switch (limit)
            {
                case HistoryLimit.R100: return 100;
                case HistoryLimit.TenDays: return -1;
                case HistoryLimit.Hidden: return 0;
                default: return 200;
            }
        }
    }
}
