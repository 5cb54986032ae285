/*
 * Maps a file's extension, case-insensitively, to a document kind and creates a print job only for
 * kinds it knows.
 */
namespace BatchPrintCN;

/// <summary>按扩展名判定文件类型并建打印任务。</summary>
public static class FileClassifier
{
    /// <summary>
    /// The word-processing, spreadsheet and presentation entries include WPS formats; BatchPrinter
    /// sends every kind except Pdf and Image through Office conversion.
    /// </summary>
    static readonly Dictionary<string, DocKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = DocKind.Pdf,
        [".doc"] = DocKind.Word, [".docx"] = DocKind.Word, [".wps"] = DocKind.Word, [".rtf"] = DocKind.Word,
        [".xls"] = DocKind.Excel, [".xlsx"] = DocKind.Excel, [".et"] = DocKind.Excel,
        [".ppt"] = DocKind.PowerPoint, [".pptx"] = DocKind.PowerPoint, [".dps"] = DocKind.PowerPoint,
        [".jpg"] = DocKind.Image, [".jpeg"] = DocKind.Image, [".png"] = DocKind.Image, [".bmp"] = DocKind.Image,
        [".gif"] = DocKind.Image, [".tif"] = DocKind.Image, [".tiff"] = DocKind.Image,
    };

    /// <summary>类型列短文（中英通用）。</summary>
    public static string KindText(DocKind kind) => kind switch
    {
        DocKind.Pdf => "PDF",
        DocKind.Word => "Word",
        DocKind.Excel => "Excel",
        DocKind.PowerPoint => "PPT",
        _ => "IMG",
    };

    /// <summary>不支持的文件返回 null。</summary>
    public static PrintJob CreateJob(string path)
    {
        // Path.GetExtension keeps the leading dot, matching the keys; a path with no extension
        // matches no key.
        if (string.IsNullOrEmpty(path) || !Kinds.TryGetValue(Path.GetExtension(path), out DocKind kind)) return null;
        return new PrintJob { FilePath = path, Kind = kind };
    }
}
