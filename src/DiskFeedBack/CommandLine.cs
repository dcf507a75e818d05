/*
 * Turns a command-line array into switch/value pairs. Parse walks the arguments with NextToken,
 * which skips blank entries. Each dash-prefixed switch is stored with its dashes stripped, taking
 * the following token as its value, or "true" when that token is missing or is itself a switch.
 */
using System;
using System.Collections.Generic;

namespace diskfeedback
{
    public class CommandArgs
    {
        private Dictionary<string, string> mArgPairs = new Dictionary<string, string>();

        public Dictionary<string, string> ArgPairs
        {
            get
            {
                return this.mArgPairs;
            }
        }
    }

    public class CommandLine
    {
        public static CommandArgs Parse(string[] args)
        {
            CommandArgs argPairs = new CommandArgs();
            // Starts at -1 because NextToken increments before reading. For example,
            // {"-G","x","-E"} yields G="x" and E="true", and a plain token that does not follow a
            // switch is ignored.
            int index = -1;
            string token = NextToken(args, ref index);
            while (token != null)
            {
                if (IsArg(token))
                {
                    string arg = token.TrimStart(new char[] { '-' });
                    string value = "true";
                    string valueToken = NextToken(args, ref index);
                    if (valueToken != null)
                    {
                        if (IsArg(valueToken))
                        {
                            // Steps back so the next NextToken call returns this switch again
                            // instead of consuming it as a value.
                            --index;
                            value = "true";
                        }
                        else
                        {
                            value = valueToken.Trim();
                        }
                    }
                    if (!string.IsNullOrEmpty(arg) && !string.IsNullOrEmpty(value))
                    {
                        // Dictionary.Add throws on a repeated switch such as "-G a -G b". A lone
                        // "-" trims to an empty name and is skipped by the check above.
                        argPairs.ArgPairs.Add(arg, value);
                    }
                }
                token = NextToken(args, ref index);
            }
            return argPairs;
        }

        private static bool IsArg(string arg)
        {
            return !string.IsNullOrEmpty(arg) && arg.StartsWith("-");
        }

        private static string NextToken(string[] args, ref int ii)
        {
            for (++ii; ii < args.Length; ++ii)
            {
                string token = args[ii].Trim();
                if (token != string.Empty)
                {
                    return token;
                }
            }
            return null;
        }
    }
}
