/*
 * Holds a program's name, log file name and log folder, and gives it command-line parsing, usage
 * text and logging. getParameters takes a table whose rows hold a name, "m" for mandatory, a
 * default and a description. It starts from those defaults, overlays name=value arguments, and
 * collects problems into an "error" entry instead of throwing. help prints the same table.
 * write_header logs the parsed values through WriteLog, which echoes each line to the console and
 * appends it to the log file.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Library
{
    public class G
    {
        public String name;
        public String logfile;
        public String filepath;

        public G(String name, String logfile, String path)
        {
            this.name = name;
            this.logfile = logfile;
            // A separator is added only when missing, so WriteLog can join filepath and logfile
            // directly: "/tmp" becomes "/tmp/" and "/tmp/" stays as it is.
            filepath = Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;
        }

        public static String getExecutablePath()
        {
            return AppContext.BaseDirectory;
        }

        public static Dictionary<String, String> getParameters(String[] args, String[,] parameters)
        {
            Dictionary<String, String> p = new Dictionary<String, String>();
            List<String> errors = new List<String>();
            // Each known parameter starts with its default from column 2, so callers can index any
            // listed key without checking that it exists.
            for (int i = 0; i < parameters.GetLength(0); i++)
                p[parameters[i, 0]] = parameters[i, 2];

            List<String> given = new List<String>();
            foreach (String arg in args)
            {
                // A bare help adds an empty help entry that callers can test with ContainsKey; it
                // is not counted as given.
                if (arg == "help")
                {
                    p["help"] = "";
                    continue;
                }
                int eq = arg.IndexOf('=');
                String key = eq < 0 ? arg : arg.Substring(0, eq);
                // Arguments without '=', unknown names and help=... are reported and skipped, and
                // parsing goes on; "x=1" with no row x yields "unknown parameter x".
                if (eq < 0 || key == "help" || !p.ContainsKey(key))
                {
                    errors.Add("unknown parameter " + key);
                    continue;
                }
                // Everything after the first '=' is the value, so "message=a=b" stores "a=b", and
                // a later repeat of a key overwrites an earlier one.
                p[key] = arg.Substring(eq + 1);
                given.Add(key);
            }

            for (int i = 0; i < parameters.GetLength(0); i++)
                if (parameters[i, 1] == "m" && !given.Contains(parameters[i, 0]))
                    errors.Add("parameter " + parameters[i, 0] + " is mandatory");

            // All problems end up in one entry, such as "unknown parameter x, parameter id is
            // mandatory", so a caller only has to check for the "error" key.
            if (errors.Count > 0)
                p["error"] = String.Join(", ", errors);
            return p;
        }

        public void WriteLog(String Message)
        {
            WriteLog(Message, 0, 1, true);
        }

        public void WriteLog(String Message, int indent, int lines, bool stamp)
        {
            // With stamp, a "yyyy-MM-dd HH:mm:ss  " prefix comes before the indent; lines counts
            // the trailing newlines, so 0 leaves the line open.
            String line = (stamp ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss  ") : "") + new String(' ', indent) + Message;
            for (int i = 0; i < lines; i++)
                line += Environment.NewLine;
            Console.Write(line);
            File.AppendAllText(filepath + logfile, line);
        }

        public void help(String[,] parameters)
        {
            Console.WriteLine("Usage: " + name + " name=value ...  (help prints this)");
            for (int i = 0; i < parameters.GetLength(0); i++)
                Console.WriteLine("  " + parameters[i, 0].PadRight(12) + (parameters[i, 1] == "m" ? "mandatory " : "optional  ")
                    + ("default: " + parameters[i, 2]).PadRight(30) + " " + parameters[i, 3]);
        }

        public void write_header(String password, Dictionary<String, String> p)
        {
            WriteLog(name + " started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            foreach (KeyValuePair<String, String> kv in p)
            {
                // The password key is masked outright, and every occurrence of the password in
                // other values is replaced; the empty check matters because String.Replace throws
                // on an empty search string.
                String value = kv.Key == "password" ? "***" : kv.Value;
                if (password != "")
                    value = value.Replace(password, "***");
                WriteLog(kv.Key + "=" + value, 4, 1, false);
            }
        }
    }
}
