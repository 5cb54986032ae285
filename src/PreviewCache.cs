/*
 * Produces the PDF used for preview, converting non-PDF jobs through the same converter path used
 * for printing. Results are kept in a preview folder under the temp directory. Each cached file is
 * named by a hash of the source path, last-write time, size, kind and the current engine
 * preference. Editing the source or switching engines therefore yields a new name, and the old
 * file is simply never looked up again. EnsurePdf returns the source itself for PDFs and a
 * non-empty cached copy when one exists. Otherwise it converts, copies the output into the cache
 * and deletes the temporary file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BatchPrintCN
{
    /// <summary>
    /// Preview cache keyed by file version（按转换通道），与打印同一 PDF ——
    /// 既避免每次预览都重新转换，也（Office 文档）走与打印一致的同一条路线。
    /// </summary>
    static class PreviewCache
    {
        /// <summary>
        /// The folder is created on every access; a creation failure is swallowed, so callers still
        /// get the path.
        /// </summary>
        static string Dir { get { string d = Path.Combine(AppPaths.TmpDir, "preview"); try { Directory.CreateDirectory(d); } catch { } return d; } }

        /// <summary>当前转换通道偏好（随设置改变，key 也随之变）。</summary>
        public static string EnginePreference()
        {
            return SettingsService.ConverterEngine == ConverterEngine.MiniPdf ? "minipdf" : SettingsService.ConverterEngine == ConverterEngine.Com ? "com" : "auto";
        }

        /// <summary>把文件准备成预览用 PDF（与打印同通道）。out fromCache 指示是否复用。</summary>
        public static string EnsurePdf(PrintJob job, Action<string> log, out bool fromCache, out string error)
        {
            fromCache = false; error = null;
            if (job == null || string.IsNullOrEmpty(job.FilePath) || !File.Exists(job.FilePath))
            {
                error = "文件已不在原位"; return null;
            }
            if (job.Kind == DocKind.Pdf) return job.FilePath; // 原件就是缓存本身
            // —— 源版本变化即换 key（修改时间/大小）：
            string key = KeyOf(job);
            string cached = Path.Combine(Dir, key + ".pdf");
            // A zero-length file, such as one left by an interrupted copy, counts as a miss and
            // gets reconverted and overwritten.
            if (File.Exists(cached) && SafeLength(cached) > 0) { fromCache = true; return cached; }
            if (log != null) log("预览：按打印同一条转换通道出 PDF…");
            string result = null;
            bool keepResult = false;
            // Converter exceptions become the error message with a null result.
            try { result = OfficeComPrinter.ConvertToPdfForPreview(job, EnginePreference(), delegate(string m) { if (log != null) log(m); }); }
            catch (Exception ex) { error = ex.Message; return null; }
            if (string.IsNullOrEmpty(result) || !File.Exists(result)) { error = "转换未产出 PDF"; return null; }
            // If copying into the cache fails, the temporary result is returned instead and the
            // finally block leaves it in place.
            try { File.Copy(result, cached, true); fromCache = false; return cached; }
            catch (Exception ex) { error = ex.Message; keepResult = true; return result; } // 回退返回临时结果（它比没有强）
            finally
            {
                // —— 临时转换文件果断清理 —— 只删本通道产出的临时文件，绝不碰缓存或原件。
                try { if (!keepResult && result != null && result != cached && File.Exists(result)) File.Delete(result); } catch { }
            }
        }

        /// <summary>
        /// Unreadable or missing files report length 0, which EnsurePdf treats as no cache.
        /// </summary>
        static long SafeLength(string p) { try { return new FileInfo(p).Length; } catch { return 0; } }

        /// <summary>缓存 key：源文件身份 + 修改时间 + 大小 + 种类 + 转换通道偏好 —— 源一改版本就换（旧缓存自然失效，
        /// 旧 .pdf 留着也不会被误用）。用户切换通道偏好也会换 key。</summary>
        public static string KeyOf(PrintJob job)
        {
            long ticks = 0, size = 0;
            // If the file cannot be inspected, ticks and size stay 0 and a key is still produced.
            try { FileInfo fi = new FileInfo(job.FilePath); ticks = fi.LastWriteTimeUtc.Ticks; size = fi.Length; } catch { }
            // The path is lowercased, so spellings that differ only in case share one cache entry.
            string raw = job.FilePath.ToLowerInvariant() + "|" + ticks + "|" + size + "|" + job.Kind + "|" + EnginePreference();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // Only the first 8 hash bytes are kept, giving "pv-" followed by 16 hex
                // characters.
                StringBuilder sb = new StringBuilder("pv-"); for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static string DirectoryForTest { get { return Dir; } }
    }
}
