using System;
using System.Printing;

namespace BatchPrintCN;

/// <summary>队列权威状态：只读 PrintQueue API，绝不改任何队列/打印机。</summary>
public sealed class QueueStatus
{
    public QueueState State;
    public QueueReason Reason;
}

/// <summary>
/// 轮询非终态行对应作业在系统队列的状态。
/// 认作业：打印机名完全匹配 + 作业名==DocumentName（回退包含）+ 最近提交那条。
/// 异常/认不到一律返回 null —— 调用方保持计时兜底，不打断正常打印。
/// </summary>
public static class QueueMonitor
{
    public static QueueStatus? PollJobStatus(string printerName, string documentName)
    {
        if (string.IsNullOrWhiteSpace(printerName) || string.IsNullOrWhiteSpace(documentName))
            return null;
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            using var jobs = queue.GetPrintJobInfoCollection();
            PrintSystemJobInfo? best = null;
            var bestTime = DateTime.MinValue;
            var bestExact = false;
            foreach (var j in jobs)
            {
                // An exact name match always beats a substring match, whatever the order the
                // queue lists them in; a substring match is only the fallback.
                var exact = string.Equals(j.Name, documentName, StringComparison.OrdinalIgnoreCase);
                if (!exact && j.Name.IndexOf(documentName, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // With several matches of the same kind the most recently submitted job wins, so an
                // older finished job with the same name does not hide the current one.
                if (best is null || (exact && !bestExact) || (exact == bestExact && j.TimeJobSubmitted > bestTime))
                {
                    best = j;
                    bestTime = j.TimeJobSubmitted;
                    bestExact = exact;
                }
            }
            if (best is null) return null;
            var s = best.JobStatus;
            // Completed is checked first, so a job that also carries error flags is still reported
            // as done.
            if (s.HasFlag(PrintJobStatus.Completed)) return new QueueStatus { State = QueueState.Completed };
            if (s.HasFlag(PrintJobStatus.Error) || s.HasFlag(PrintJobStatus.Blocked))
                return new QueueStatus { State = QueueState.Failed, Reason = BlockedReason(s) };
            if (s.HasFlag(PrintJobStatus.Printing)) return new QueueStatus { State = QueueState.Printing };
            return new QueueStatus { State = QueueState.Queued };
        }
        catch { return null; }
    }

    private static QueueReason BlockedReason(PrintJobStatus s)
    {
        // Order sets priority when several flags are set: paper out, then offline, then deleting,
        // then a generic block.
        if (s.HasFlag(PrintJobStatus.PaperOut)) return QueueReason.PaperOut;
        if (s.HasFlag(PrintJobStatus.Offline)) return QueueReason.Offline;
        if (s.HasFlag(PrintJobStatus.Deleting)) return QueueReason.Deleting;
        if (s.HasFlag(PrintJobStatus.Blocked)) return QueueReason.Blocked;
        return QueueReason.None;
    }
}
