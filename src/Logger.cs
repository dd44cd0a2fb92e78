using System;

namespace cdrtool
{
    /// <summary>
    /// Writes a line to the console and to the log file when its level is within cdrtool.debug.
    /// </summary>
    class Logger
    {
        public static void Log(string message)
        {
            Log(0, message);
        }

        public static void Log(int level, string format, params object[] args)
        {
            if (level > cdrtool.debug) return;

            // The format is applied only when args are given, so a plain message may hold braces.
            string line = (args.Length > 0) ? string.Format(format, args) : format;
            Console.WriteLine(line);
            // The log file is opened by Main2; before that lines go to the console alone.
            if (cdrtool.outfile != null) cdrtool.outfile.WriteLine(line);
        }
    }
}
