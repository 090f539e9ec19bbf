using System;

namespace IxvoTro
{
    /// <summary>
    /// What a command-line start asks the client to do with an offline data file.
    /// </summary>
    public enum AppAction
    {
        None,
        ExportCSV,
        MakeReport,
    }

    /// <summary>
    /// The command line the web gateway starts the client with:
    /// /ACTION=ExportCSV|MakeReport /SRC=&lt;offline data file&gt; /DST=&lt;output file&gt; /DEV=&lt;id|name,...&gt;.
    /// Keys are matched without regard to case; an unknown action leaves the action None.
    /// </summary>
    public static class AppCmdLine
    {
        public static AppAction action = AppAction.None;
        public static string srcFilePath = "";
        public static string dstFilePath = "";
        public static string devInfo = "";

        public static void ParseCommandLine(string[] args)
        {
            action = AppAction.None;
            srcFilePath = "";
            dstFilePath = "";
            devInfo = "";

            foreach (string arg in args ?? new string[0])
            {
                int pos = arg.IndexOf('=');
                if (pos < 0)
                    continue;
                string key = arg.Substring(0, pos).Trim().ToUpperInvariant();
                string value = arg.Substring(pos + 1).Trim().Trim('"');

                switch (key)
                {
                    case "/ACTION":
                        AppAction parsed;
                        if (Enum.TryParse(value, true, out parsed) && Enum.IsDefined(typeof(AppAction), parsed))
                            action = parsed;
                        break;
                    case "/SRC":
                        srcFilePath = value;
                        break;
                    case "/DST":
                        dstFilePath = value;
                        break;
                    case "/DEV":
                        devInfo = value;
                        break;
                }
            }
        }
    }
}
