/*
 * Runs one document-to-PDF conversion per process. Main checks the arguments, maps the file
 * extension to a family and tries that family's two ProgIDs in order. ConvertWith starts the
 * registered server through late-bound COM, opens the file read-only, exports it and closes it.
 * The first attempt that leaves a non-empty PDF wins, and its ProgID goes to standard output; each
 * failed attempt writes to standard error and the next ProgID is tried.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BatchPrintCN
{
    /// <summary>
    /// 转换子进程：把一个 Office/WPS 文件经 COM（晚绑定）转成 PDF。Office 卡死或崩溃只拖垮本进程，
    /// 超时由父进程（ConversionWorker）处理。
    /// 命令行：BatchPrintCNWorker &lt;auto|com&gt; &lt;输入文件&gt; &lt;输出.pdf&gt;
    /// 退出码：0 成功；1 转换失败；2 参数不足/有误；3 本机无可用引擎。
    /// </summary>
    internal static class Program
    {
        const int Ok = 0, Failed = 1, BadArgs = 2, NoEngine = 3;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 3) { Console.Error.WriteLine("参数不足"); return BadArgs; }
            string engine = args[0].Trim().ToLowerInvariant();
            if (engine != "auto" && engine != "com") { Console.Error.WriteLine("未知转换通道：" + args[0]); return BadArgs; }
            // Both paths are made absolute against the current directory before the existence
            // check and before they are passed to COM.
            string input = Path.GetFullPath(args[1]), output = Path.GetFullPath(args[2]);
            if (!File.Exists(input)) { Console.Error.WriteLine("源文件不存在：" + input); return BadArgs; }

            // 同一家族先 WPS 后微软 Office（与自检探测顺序一致）；某个引擎失败就换下一个。
            string family = Family(input);
            // Any extension Family does not list, such as .txt, falls to the Word list.
            string[] progIds = family == "Excel" ? new[] { "Ket.Application", "Excel.Application" }
                : family == "PowerPoint" ? new[] { "Kwpp.Application", "PowerPoint.Application" }
                : new[] { "Kwps.Application", "Word.Application" };
            bool anyEngine = false;
            foreach (string progId in progIds)
            {
                Type t = Type.GetTypeFromProgID(progId);
                // GetTypeFromProgID returns null for an unregistered ProgID, so that engine is
                // skipped without a message.
                if (t == null) continue;
                // Separates exit code 3 (nothing registered) from 1 (every registered engine
                // failed).
                anyEngine = true;
                try
                {
                    // Removing a leftover PDF makes the size check below reflect this attempt
                    // only.
                    if (File.Exists(output)) File.Delete(output);
                    ConvertWith(t, family, input, output);
                    // A run that returns without throwing but leaves no file, or an empty one, is
                    // treated as a failure and the next ProgID is tried.
                    if (File.Exists(output) && new FileInfo(output).Length > 0) { Console.WriteLine(progId); return Ok; }
                    Console.Error.WriteLine(progId + "：未产出 PDF");
                }
                catch (Exception ex) { Console.Error.WriteLine(progId + "：" + ex.Message); }
            }
            if (!anyEngine) { Console.Error.WriteLine("本机未检测到 Office/WPS 引擎"); return NoEngine; }
            return Failed;
        }

        /// <summary>
        /// For example, "Book.XLSX" lowercases to .xlsx and gives Excel; a file with no extension
        /// gives Word.
        /// </summary>
        static string Family(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".xls": case ".xlsx": case ".xlsm": case ".et": case ".csv": return "Excel";
                case ".ppt": case ".pptx": case ".pps": case ".ppsx": case ".dps": return "PowerPoint";
                default: return "Word";
            }
        }

        static void ConvertWith(Type t, string family, string input, string output)
        {
            dynamic app = Activator.CreateInstance(t);
            try
            {
                if (family == "Excel")
                {
                    app.Visible = false; app.DisplayAlerts = false;
                    dynamic wb = app.Workbooks.Open(input, 0, true);   // UpdateLinks=0, ReadOnly
                    // Closing without saving in finally keeps the workbook from staying open if
                    // the export throws.
                    try { wb.ExportAsFixedFormat(0, output); }          // xlTypePDF=0
                    finally { wb.Close(false); }
                }
                else if (family == "PowerPoint")
                {
                    // PowerPoint 不许隐藏主窗口：改为打开时不带窗口（WithWindow=msoFalse）。
                    dynamic pres = app.Presentations.Open(input, -1, 0, 0);   // ReadOnly=msoTrue, Untitled=msoFalse, WithWindow=msoFalse
                    try { pres.SaveAs(output, 32); }                           // ppSaveAsPDF=32
                    finally { pres.Close(); }
                }
                else
                {
                    app.Visible = false; app.DisplayAlerts = 0;                // wdAlertsNone
                    dynamic doc = app.Documents.Open(input, false, true, false); // ConfirmConversions, ReadOnly, AddToRecentFiles
                    try
                    {
                        // Any exception from the export, not only a missing method, leads to the
                        // SaveAs2 attempt.
                        try { doc.ExportAsFixedFormat(output, 17); }           // wdExportFormatPDF=17
                        catch (Exception) { doc.SaveAs2(output, 17); }      // 旧版 WPS 无 ExportAsFixedFormat：wdFormatPDF=17
                    }
                    finally { doc.Close(false); }
                }
            }
            finally
            {
                // PowerPoint（及 WPS）会接到用户已开着的实例上：还有别的文档开着就不退出，免得关掉用户的工作。
                try
                {
                    dynamic open = family == "Excel" ? app.Workbooks : family == "PowerPoint" ? app.Presentations : app.Documents;
                    if (open.Count == 0) app.Quit();
                }
                catch { }
                // Exceptions here are swallowed so that they cannot replace a conversion exception
                // already leaving the try block.
                try { Marshal.FinalReleaseComObject(app); } catch { }
            }
        }
    }
}
