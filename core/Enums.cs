/*
 * Enumerations shared by the options, the templates and the print engine.
 */
namespace BatchPrintCN;

// 数值会写进模板（System.Text.Json 以数字保存），定下后不得重排；别名成员取同一数值。

public enum DuplexMode
{
    Simplex = 0, DuplexLongEdge = 1, DuplexShortEdge = 2,
    /// <summary>
    /// The aliases map alternative spellings onto the three stored values.
    /// </summary>
    Off = Simplex, LongEdge = DuplexLongEdge, Long = DuplexLongEdge, Duplex = DuplexLongEdge,
    ShortEdge = DuplexShortEdge, Short = DuplexShortEdge
}

public enum ColorMode
{
    Color = 0, BlackWhite = 1,
    /// <summary>
    /// Auto is the same value as Color, so it prints in colour.
    /// </summary>
    Mono = BlackWhite, Gray = BlackWhite, Grayscale = BlackWhite, Monochrome = BlackWhite, Auto = Color
}

public enum OrientationMode { Auto = 0, Portrait = 1, Landscape = 2 }

public enum ScaleMode { FitPage = 0, None = 1, Shrink = 2, Stretch = 3, Custom = 4, Fit = FitPage }

public enum PageParityMode { All = 0, Odd = 1, Even = 2, OddOnly = Odd, EvenOnly = Even }

/// <summary>
/// Implicit values continue from None: Ok = 1 through UnknownBad = 5. Invalid and Unknown reuse Bad
/// (3) and UnknownOk (4).
/// </summary>
public enum RangeMark { None = 0, Ok, Partial, Bad, UnknownOk, UnknownBad, Invalid = Bad, Unknown = UnknownOk }

// 不设别名：PreviewCache.KeyOf 以 Kind.ToString() 参与哈希。
public enum DocKind { Pdf, Word, Excel, PowerPoint, Image }

public enum PrintStage { Preparing, EngineWorking, Printing, Done, Failed, Skipped }

public enum PageOverflowKind { None, NearEdge, BeyondPage }

public enum OverflowEdge { None, Left, Top, Right, Bottom }
