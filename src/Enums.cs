/*
 * Enumerations for app settings, history limits, print-queue state and reasons, per-row status and
 * the outcome of a task-plan dialog.
 */
namespace BatchPrintCN;

public enum AppLanguage { ZhCN, EnUS }

public enum AppTheme { Light, Dark }

public enum CloseBehavior { Ask, Minimize, Exit }

public enum ConverterEngine { Auto, MiniPdf, Com }

/// <summary>
/// Hundred has the same underlying value as R200, so the two compare equal.
/// </summary>
public enum HistoryLimit { R200, R100, TenDays, Hidden, Hundred = R200 }

public enum QueueReason { None, PaperOut, Offline, Deleting, Blocked }

public enum QueueState { Unknown, Queued, Printing, Completed, Failed }

/// <summary>
/// Ok and Warn are aliases of Done and ContentOverflow.
/// </summary>
public enum RowStatusKind { Plain, Printing, Done, Failed, RangeInvalid, ContentOverflow, Ok = Done, Warn = ContentOverflow }

public enum TaskPlanOutcome { Cancelled, Confirmed, ModifySettings }
