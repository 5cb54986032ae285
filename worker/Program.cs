namespace BatchPrintCN
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3) { Console.Error.WriteLine("参数不足"); return 2; }
            return 2;
        }
    }
}
