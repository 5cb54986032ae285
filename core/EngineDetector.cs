/*
 * Checks the registry for a fixed list of WPS and Microsoft Office COM ProgIDs and caches the ones
 * it finds. DetectedIds runs Detect on first use; Describe groups the result by vendor and treats
 * IDs that start with K as WPS.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BatchPrintCN;

/// <summary>本机 Office/WPS 转换引擎探测：只按 ProgID 查注册，不实例化、不拉起任何进程。</summary>
public static class EngineDetector
{
    static readonly string[] ProgIds = { "Kwps.Application", "Word.Application", "Ket.Application",
                                         "Excel.Application", "Kwpp.Application", "PowerPoint.Application" };
    static List<string> _found;

    public static void Detect()
    {
        var found = new List<string>();
        foreach (string id in ProgIds)
        {
            // A lookup error for one ProgID is skipped, so the remaining IDs are still checked.
            try { if (Type.GetTypeFromProgID(id) != null) found.Add(id); } catch { }
        }
        // Assigned only after the whole list is built, so a reader never sees a half-filled list.
        _found = found;
    }

    /// <summary>检测到的引擎 ProgID（首次调用时先探测）。</summary>
    public static IEnumerable<string> DetectedIds()
    {
        if (_found == null) Detect();
        return _found;
    }

    public static string Describe()
    {
        var ids = DetectedIds().ToList();
        if (ids.Count == 0) return "未检测到 Office/WPS 引擎（Office 文档无法转换，PDF 与图片不受影响）";
        bool wps = ids.Any(i => i.StartsWith("K", StringComparison.Ordinal));
        bool ms = ids.Any(i => !i.StartsWith("K", StringComparison.Ordinal));
        return "可用转换引擎：" + (wps ? "WPS" : "") + (wps && ms ? " + " : "") + (ms ? "Microsoft Office" : "") + "（" + ids.Count + " 个组件）";
    }
}
