namespace BatchPrintCN;

public class PrintOptions { }

public class PerFileOverride { }
