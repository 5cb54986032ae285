using System;
using System.Reflection;

namespace BatchPrintCN
{
    public static class AppVersion
    {
        public static string Display
        {
            get
            {
                try
                {
                    var v = Assembly.GetExecutingAssembly().GetName().Version;
                    if (v == null) return "";
                    if (v.Build <= 0 && v.Revision <= 0) return "v" + v.Major + "." + v.Minor;
                    if (v.Revision <= 0) return "v" + v.Major + "." + v.Minor + "." + v.Build;
                    return "v" + v.Major + "." + v.Minor + "." + v.Build + "." + v.Revision;
                }
                catch { return ""; }
            }
        }
        public static string Full
        {
            get
            {
                try { var v = Assembly.GetExecutingAssembly().GetName().Version; return v == null ? "" : v.ToString(); }
                catch { return ""; }
            }
        }
    }
}
