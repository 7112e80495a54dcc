/*
 * Runs the plug-in once from the command line. Initialize comes before any query. Each argument is
 * tried by the fast evaluator first and by numeric evaluation second. The log is read before
 * Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

using OctaveCppMathLibrary;

namespace Example
{
    // Does the host's part: starts the plug-in, lists its functions, evaluates each argument written
    // as name(x1;x2;...), prints the log and disposes the plug-in.
    public class Program
    {
        public static void Main(string[] args)
        {
            Plugin plugin = new Plugin();
            plugin.Initialize();
            foreach (TermInfo term in plugin.GetTermsHandled(new SessionProfile()))
                Console.WriteLine("{0}({1}) - {2}", term.Text, term.ArgsCount, term.Description);
            foreach (string arg in args)
            {
                int open = arg.IndexOf('(');
                string name = arg.Substring(0, open);
                // For ones(2;3), open is 4, name is ones and the substring from 5 of length 3 is
                // 2;3, which gives two numbers; the last character is dropped as the closing
                // bracket.
                TNumber[] numbers = arg.Substring(open + 1, arg.Length - open - 2).Split(';')
                    .Select(x => new TNumber(double.Parse(x, CultureInfo.InvariantCulture))).ToArray();
                Entry entry;
                TNumber result = null;
                if (plugin.TryEvaluateExpression(new Entry(name, TermType.Function, numbers.Length), new Store(), out entry))
                    Console.WriteLine("{0} = {1}", arg, entry.Text);
                else if (plugin.NumericEvaluation(new Term(name, TermType.Function, numbers.Length), numbers, ref result))
                    Console.WriteLine("{0} = {1}", arg, result);
                else
                    Console.WriteLine("{0}: not handled", arg);
            }
            // Read before Dispose, because Dispose deletes the log file.
            Console.Write(File.ReadAllText(Plugin.LogFile));
            plugin.Dispose();
        }
    }
}
