using System;

namespace BatchPrintCN;

/// <summary>一条打印历史（SqliteStore.InsertHistory 写入 print_history）。</summary>
public class PrintRecord
{
    public string Name;
    public string Ext;
    public int Copies;
    public int Pages;
    public bool Success;
    public DateTime Time;
    public string Printer;
    public string Engine;
    public string SourceFolder;
}
