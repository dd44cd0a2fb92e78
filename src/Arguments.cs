using System.Collections.Generic;

namespace cdrtool
{
    /// <summary>
    /// The command line's "-name value" options; -help and -h stand alone.
    /// </summary>
    class Arguments
    {
        private Dictionary<string, string> options = new Dictionary<string, string>();

        public Arguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-")) continue;

                // Any other option takes the next argument as its value, so "-begin -1" reaches
                // the range check.
                string name = args[i].Substring(1);
                options[name] = (name == "help" || name == "h" || i + 1 >= args.Length) ? "" : args[++i];
            }
        }

        public int Count
        {
            get { return options.Count; }
        }

        public bool Exists(string name)
        {
            return options.ContainsKey(name);
        }

        public string Single(string name)
        {
            return options[name];
        }
    }
}
