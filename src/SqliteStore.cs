/*
 * Stores print history and saved print templates in one SQLite file and runs built-in checks on
 * that storage. Most public operations open a fresh connection, work inside the shared lock, and
 * catch their own exceptions: failures are logged and callers get an empty or partial result
 * instead of an error. EnsureSchema creates the tables and indexes idempotently and adds the
 * folder column to older history tables. QueryHistory and LoadTemplates turn rows into view
 * objects. The self-test methods run the same schema code against throwaway database files in a
 * caller-given directory, so the real history file is left alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BatchPrintCN
{
    /// <summary>
    /// SQLite 统一库 —— print_history + print_templates。
    /// 数据文件位于 AppPaths.DataDir\history.db。
    /// 设计：线程安全访问（加锁）、幂等建表。
    /// </summary>
    public static class SqliteStore
    {
        /// <summary>
        /// Lock taken by the history and template methods and by EnsureDb, so only one of them
        /// talks to the database at a time within this process.
        /// </summary>
        static readonly object Sync = new object();
        /// <summary>
        /// IncludeFields makes the serializer write and read public fields of PrintOptions as well
        /// as its properties. The same options are used for saving and loading, so both sides see
        /// the same members.
        /// </summary>
        static readonly JsonSerializerOptions JsonOpt = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>加载模板时解析到的「空壳」（options_json 为空或 {}）计数，页可用于提示用户重新加载。</summary>
        public static int EmptyTemplateCount { get; private set; } = 0;

        /// <summary>
        /// The path is rebuilt on every access from AppPaths.DataDir.
        /// </summary>
        static string DbPath => Path.Combine(AppPaths.DataDir, "history.db");
        static string ConnStr => $"Data Source={DbPath}";

        // ---------- 库与表 ----------
        public static void EnsureDb()
        {
            // Errors are logged and swallowed, so a caller cannot tell from this method whether
            // the schema exists. FolderColumnCheck reopens the file to find out.
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
                    using var conn = new SqliteConnection(ConnStr);
                    conn.Open();
                    EnsureSchema(conn);
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.EnsureDb 失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// Takes an already open connection, so the self-test can run it against a temporary file.
        /// The CREATE statements run first; on an existing database they do nothing, which is why
        /// the folder column needs the separate check below.
        /// </summary>
        internal static void EnsureSchema(SqliteConnection conn)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS print_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    ext TEXT NOT NULL DEFAULT '',
    copies INTEGER NOT NULL DEFAULT 1,
    pages INTEGER NOT NULL DEFAULT 0,
    success INTEGER NOT NULL DEFAULT 0,
    time TEXT NOT NULL,
    printer TEXT NOT NULL DEFAULT '',
    engine TEXT NOT NULL DEFAULT '',
    folder TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS print_templates (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE,
    options_json TEXT NOT NULL,
    created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_history_time ON print_history(time);
CREATE INDEX IF NOT EXISTS idx_history_printer ON print_history(printer);";
            cmd.ExecuteNonQuery();
            // 兼容迁移：旧库无 folder 列 → 补列（默认 ''，旧行读出空串，详情页显示「—」）
            if (!HasColumn(conn, "print_history", "folder"))
            {
                using var alter = conn.CreateCommand();
                // SQLite only allows adding a NOT NULL column when it has a non-null default. The
                // default '' is also what existing rows get.
                alter.CommandText = "ALTER TABLE print_history ADD COLUMN folder TEXT NOT NULL DEFAULT ''";
                alter.ExecuteNonQuery();
            }
        }

        internal static bool HasColumn(SqliteConnection conn, string table, string column)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({table})";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>文件夹一键打印修复项自检：history.db 带 folder 迁移后打开（对外公开方法，不暴露 HasColumn）。</summary>
        public static string FolderColumnCheck()
        {
            try
            {
                // EnsureDb hides its own errors. A failure there shows up here as an exception
                // from Open or as a missing column.
                EnsureDb();
                using var conn = new SqliteConnection(ConnStr);
                conn.Open();
                return HasColumn(conn, "print_history", "folder") ? "通过（print_history.folder 列存在）" : "失败：folder 列缺失";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }

        // ---------- 历史 ----------
        public static void InsertHistory(PrintRecord r)
        {
            // A null record is ignored without logging.
            if (r == null) return;
            lock (Sync)
            {
                try
                {
                    using var conn = new SqliteConnection(ConnStr);
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "INSERT INTO print_history(name, ext, copies, pages, success, time, printer, engine, folder) " +
                                      "VALUES($n,$e,$c,$p,$s,$t,$r,$g,$f)";
                    cmd.Parameters.AddWithValue("$n", r.Name ?? "");
                    cmd.Parameters.AddWithValue("$e", r.Ext ?? "");
                    cmd.Parameters.AddWithValue("$c", r.Copies);
                    cmd.Parameters.AddWithValue("$p", r.Pages);
                    cmd.Parameters.AddWithValue("$s", r.Success ? 1 : 0);
                    // This fixed, zero-padded text format makes string order match time order. It
                    // also lines up with SQLite's date() and datetime() text, which QueryHistory
                    // compares against.
                    cmd.Parameters.AddWithValue("$t", r.Time.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("$r", r.Printer ?? "");
                    // Null text fields become "", except Engine, which becomes "-".
                    cmd.Parameters.AddWithValue("$g", r.Engine ?? "-");
                    cmd.Parameters.AddWithValue("$f", r.SourceFolder ?? "");
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.InsertHistory 失败：" + ex.Message); }
            }
        }

        /// <summary>查询历史，支持按时间范围 + 打印机筛选。
        /// range: "all" | "today" | "week" | "tendays"。
        /// printerFilter: 打印机名，空则不限。</summary>
        public static List<HistoryRow> QueryHistory(string printerFilter = null, string range = "all", int limit = 500)
        {
            var list = new List<HistoryRow>();
            lock (Sync)
            {
                try
                {
                    using var conn = new SqliteConnection(ConnStr);
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // WHERE 1=1 lets each optional filter be appended as " AND …" without tracking
                    // whether it is the first condition.
                    string sql = "SELECT name,ext,copies,pages,success,time,printer,engine,folder FROM print_history WHERE 1=1";
                    if (!string.IsNullOrWhiteSpace(printerFilter))
                    {
                        sql += " AND printer=$p";
                        cmd.Parameters.AddWithValue("$p", printerFilter);
                    }
                    // Any range other than the three cases, including "all" or null, adds no time
                    // condition.
                    switch (range)
                    {
                        case "today":
                            // date() yields only the date part. Every stored time from today
                            // starts with that same text and is longer, so it sorts after it.
                            // Earlier days sort before it.
                            sql += " AND time >= date('now','localtime')";
                            break;
                        case "week":
                            // A rolling window counted back from the current local time, not a
                            // calendar week. For example, "week" keeps rows from exactly seven
                            // days before now onward.
                            sql += " AND time >= datetime('now','localtime','-7 days')";
                            break;
                        case "tendays":
                            sql += " AND time >= datetime('now','localtime','-10 days')";
                            break;
                    }
                    // Newest inserted row first, by id rather than by the stored time text.
                    sql += " ORDER BY id DESC";
                    // A limit of zero or less means no LIMIT, so every matching row is returned.
                    if (limit > 0) { sql += " LIMIT $l"; cmd.Parameters.AddWithValue("$l", limit); }
                    cmd.CommandText = sql;
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        // An unparsable time becomes DateTime.MinValue instead of dropping the
                        // row. A NULL folder is read as "".
                        list.Add(new HistoryRow
                        {
                            Name = rd.GetString(0),
                            Ext = rd.GetString(1),
                            Copies = rd.GetInt32(2),
                            Pages = rd.GetInt32(3),
                            Success = rd.GetInt32(4) == 1,
                            Time = DateTime.TryParse(rd.GetString(5), out var t) ? t : DateTime.MinValue,
                            Printer = rd.GetString(6),
                            Engine = rd.GetString(7),
                            Folder = rd.IsDBNull(8) ? "" : rd.GetString(8)
                        });
                    }
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.QueryHistory 失败：" + ex.Message); }
            }
            // After an exception this may still hold the rows read before the failure.
            return list;
        }

        public sealed class HistoryRow
        {
            public string Name { get; set; }
            public string Ext { get; set; }
            public int Copies { get; set; }
            public int Pages { get; set; }
            public bool Success { get; set; }
            public DateTime Time { get; set; }
            public string Printer { get; set; }
            public string Engine { get; set; }
            public string Folder { get; set; }
            /// <summary>
            /// Uses the localized string from application resources when one is present. If the
            /// application is missing, the lookup throws, or the value is empty, it falls back to
            /// the built-in Chinese text.
            /// </summary>
            public string StatusText
            {
                get
                {
                    var key = Success ? "s.HistStatusOk" : "s.HistStatusFail";
                    string text = null;
                    try { text = System.Windows.Application.Current?.TryFindResource(key) as string; } catch { text = null; }
                    if (!string.IsNullOrEmpty(text)) return text;
                    return Success ? "成功" : "失败";
                }
            }

            /// <summary>
            /// Empty folders, such as rows written before the folder column existed, show as a
            /// dash.
            /// </summary>
            public string FolderText => string.IsNullOrEmpty(Folder) ? "—" : Folder;
        }

        public static List<string> QueryPrinters()
        {
            var list = new List<string>();
            lock (Sync)
            {
                try
                {
                    using var conn = new SqliteConnection(ConnStr);
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // Blank printer names are left out. The list comes back sorted and without
                    // duplicates.
                    cmd.CommandText = "SELECT DISTINCT printer FROM print_history WHERE printer != '' ORDER BY printer";
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read()) list.Add(rd.GetString(0));
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.QueryPrinters 失败：" + ex.Message); }
            }
            return list;
        }

        // ---------- 模板 ----------
        public static void SaveTemplate(string name, PrintOptions opt)
        {
            // A blank name or null options returns without saving or logging.
            if (string.IsNullOrWhiteSpace(name) || opt == null) return;
            lock (Sync)
            {
                try
                {
                    using var conn = new SqliteConnection(ConnStr);
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // The name is UNIQUE, so saving under an existing trimmed name replaces that
                    // row. The new row has a fresh created_at, which moves it to the top of
                    // LoadTemplates' order.
                    cmd.CommandText = "INSERT OR REPLACE INTO print_templates(name, options_json, created_at) VALUES($n,$j,$t)";
                    cmd.Parameters.AddWithValue("$n", name.Trim());
                    cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(opt, JsonOpt));
                    cmd.Parameters.AddWithValue("$t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.SaveTemplate 失败：" + ex.Message); }
            }
        }

        public static List<(string name, PrintOptions opt)> LoadTemplates()
        {
            var list = new List<(string, PrintOptions)>();
            // The counter is reset on each call, so it describes only the most recent load.
            EmptyTemplateCount = 0;
            lock (Sync)
            {
                try
                {
                    using var conn = new SqliteConnection(ConnStr);
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // created_at uses the same sortable text format as history times, so text
                    // order here is newest first.
                    cmd.CommandText = "SELECT name, options_json FROM print_templates ORDER BY created_at DESC";
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        try
                        {
                            string tname = rd.GetString(0);
                            string json = (rd.GetString(1) ?? "").Trim();
                            // Only spaces are removed before the "{}" test, so JSON such as "{\n}"
                            // goes to the deserializer instead. Shells are returned with null
                            // options so the page can list them.
                            if (json.Length == 0 || json.Replace(" ", "") == "{}")
                            {
                                EmptyTemplateCount++;
                                list.Add((tname, null));   // 登记「空壳」，页给「重新加载」引导
                                continue;
                            }
                            // A JSON null yields null and the row is dropped without being
                            // counted. Malformed JSON throws and the inner catch skips just that
                            // row.
                            var opt = JsonSerializer.Deserialize<PrintOptions>(json, JsonOpt);
                            if (opt != null) list.Add((tname, opt));
                        }
                        catch { /* 单条解析失败跳过，不影响其余 */ }
                    }
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.LoadTemplates 失败：" + ex.Message); }
            }
            return list;
        }

        public static void DeleteTemplate(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            lock (Sync)
            {
                try
                {
                    using var conn = new SqliteConnection(ConnStr);
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "DELETE FROM print_templates WHERE name=$n";
                    // Trimmed the same way as in SaveTemplate, so " A " deletes the template saved
                    // as "A".
                    cmd.Parameters.AddWithValue("$n", name.Trim());
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.DeleteTemplate 失败：" + ex.Message); }
            }
        }

        // ---------- 自检：Microsoft.Data.Sqlite 写入/查询是否正常 ----------
        public static string SelfTest(string tempDir)
        {
            try
            {
                // A GUID in the file name keeps each run's file separate from earlier leftovers
                // and from parallel runs.
                Directory.CreateDirectory(tempDir);
                // 独立临时库，跑 建表→插入→查询→删除，验证读写往返（不影响 history.db）
                string testDb = Path.Combine(tempDir, "selftest-" + Guid.NewGuid().ToString("N") + ".db");
                // Pooling is off so that closing the connection releases the file and the delete
                // below can remove it.
                using (var conn = new SqliteConnection("Data Source=" + testDb + ";Pooling=False"))
                {
                    conn.Open();
                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = "CREATE TABLE t(id INTEGER PRIMARY KEY, name TEXT);";
                        c.ExecuteNonQuery();
                    }
                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = "INSERT INTO t(name) VALUES('自检');";
                        c.ExecuteNonQuery();
                    }
                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = "SELECT COUNT(*) FROM t;";
                        // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
                        long cnt = (long)c.ExecuteScalar();
                        if (cnt != 1) return "失败：插入/查询计数异常 " + cnt;
                    }
                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = "DELETE FROM t;";
                        c.ExecuteNonQuery();
                    }
                }
                // A failed delete is ignored and can leave the temporary file behind.
                try { if (File.Exists(testDb)) File.Delete(testDb); } catch { }
                return "通过（建表/插入/查询/删除）";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }

        // ---------- 迁移逻辑自检（用临时库，不动 history.db）----------
        // 模拟旧库（无 folder 列）→ EnsureSchema 补列 → 旧行 folder == "" → 写带 folder 的新行读回非空。
        public static string SelfTestFolderMigration(string tempDir)
        {
            try
            {
                Directory.CreateDirectory(tempDir);
                // Works on its own temporary file with pooling off, like SelfTest.
                string testDb = Path.Combine(tempDir, "selftest-v42-" + Guid.NewGuid().ToString("N") + ".db");
                using (var conn = new SqliteConnection("Data Source=" + testDb + ";Pooling=False"))
                {
                    conn.Open();
                    // 1) 建「旧版」print_history 表（不含 folder 列），插两行旧格式
                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = @"
CREATE TABLE print_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    ext TEXT NOT NULL DEFAULT '',
    copies INTEGER NOT NULL DEFAULT 1,
    pages INTEGER NOT NULL DEFAULT 0,
    success INTEGER NOT NULL DEFAULT 0,
    time TEXT NOT NULL,
    printer TEXT NOT NULL DEFAULT '',
    engine TEXT NOT NULL DEFAULT ''
);";
                        c.ExecuteNonQuery();
                    }
                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = "INSERT INTO print_history(name, ext, copies, pages, success, time, printer, engine) " +
                                        "VALUES('旧文档.docx','.docx',1,2,1,'2026-09-17 10:00:00','Microsoft Print to PDF','com')";
                        c.ExecuteNonQuery();
                    }
                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = "INSERT INTO print_history(name, ext, copies, pages, success, time, printer, engine) " +
                                        "VALUES('旧表.xlsx','.xlsx',1,1,0,'2026-09-17 10:05:00','Microsoft Print to PDF','minipdf')";
                        c.ExecuteNonQuery();
                    }
                    // 2) 冒烟：EnsureSchema 两次应均无报错（第二次走幂等分支）
                    EnsureSchema(conn);
                    // The first call adds the folder column and creates the template table and
                    // indexes. The second call finds the column already present and must skip the
                    // ALTER without error.
                    EnsureSchema(conn);
                    if (!HasColumn(conn, "print_history", "folder")) return "失败：迁移后 folder 列缺失";
                    // 3) 旧行 folder 应为空串
                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = "SELECT COUNT(*) FROM print_history WHERE folder = ''";
                        long cnt = (long)c.ExecuteScalar();
                        // Both old rows must have received the column default ''. So the expected
                        // count is exactly 2.
                        if (cnt != 2) return "失败：旧行 folder 应为空串，实际 " + cnt;
                    }
                    // 4) 用带 folder 的 INSERT 写新行，读回非空
                    using (var c = conn.CreateCommand())
                    {
                        // SQLite string literals do not treat backslash as an escape. The stored
                        // text therefore equals the C# value with single backslashes, which the
                        // check below compares against.
                        c.CommandText = "INSERT INTO print_history(name, ext, copies, pages, success, time, printer, engine, folder) " +
                                        "VALUES('新文档.docx','.docx',1,1,1,'2026-09-17 11:00:00','Microsoft Print to PDF','minipdf','C:\\docs\\报告')";
                        c.ExecuteNonQuery();
                    }
                    using (var c = conn.CreateCommand())
                    {
                        c.CommandText = "SELECT folder FROM print_history WHERE name='新文档.docx'";
                        object v = c.ExecuteScalar();
                        if (v == null || (string)v != "C:\\docs\\报告") return "失败：folder 写入/读回异常";
                    }
                }
                try { if (File.Exists(testDb)) File.Delete(testDb); } catch { }
                return "通过（旧库迁移/幂等/旧行空串/新行读写）";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }
    }
}
