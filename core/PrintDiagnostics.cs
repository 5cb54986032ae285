namespace BatchPrintCN;

public class PrintDiagnostics { }
