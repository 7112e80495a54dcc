/*
 * Loads math functions from a 32-bit managed library that is unpacked from an embedded zip
 * resource, and forwards the host's evaluation calls to them through reflection. Initialize must
 * run first, because it fills _functions and _iFunction. On a 64-bit process or under Mono nothing
 * is loaded, so both evaluation methods return false. Each evaluation finds the registered
 * function whose text, type and argument count match the term, then invokes the library's
 * interface method on that instance. Log lines go to a file beside the assembly, and Dispose
 * deletes that file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Security.Permissions;
using System.Runtime.InteropServices;

using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

using ICSharpCode.SharpZipLib.Zip;

namespace OctaveCppMathLibrary
{
    public class Plugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IDisposable, IPluginMathNumericEvaluation
    {
        /// <summary>
        /// Directory that holds this assembly, taken from its CodeBase URI and turned into a local
        /// path. Every other path here is built from it.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            }
        }

        /// <summary>
        /// Falls back to the assembly file name without its extension when there is no title
        /// attribute or its title is empty.
        /// </summary>
        public string AssemblyTitle
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public static string LogFile
        {
            get
            {
                return Path.Combine( AssemblyDirectory, "log.txt" );
            }
        }

        /// <summary>
        /// Library loaded by Initialize. Its location in the win32 subfolder is fixed, and it is
        /// used only in a 32-bit process outside Mono.
        /// </summary>
        public static string CppMathLibrary
        {
            get
            {
                return Path.Combine( AssemblyDirectory, @"bin\win32\cppmathlib32.dll");
            }
        }

        /// <summary>
        /// An 8-byte pointer means a 64-bit process. A 4-byte pointer gives false.
        /// </summary>
        public static bool Is64Bit
        {
            get
            {
                return Marshal.SizeOf(typeof(IntPtr)) == 8;
            }
        }

        public static bool IsRunningOnMono
        {
            get
            {
                return Type.GetType("Mono.Runtime") != null;
            }
        }

        /// <summary>
        /// Maps each term description to the library object that evaluates it. It stays null until
        /// Initialize runs, and it keeps whatever was added before any failure during loading.
        /// </summary>
        private Dictionary<TermInfo, Object> _functions = null;
        /// <summary>
        /// The CppMathLibrary.IFunction type from the loaded library, used for every reflective
        /// call. It stays null when nothing was loaded, and the evaluation methods read that as
        /// "not handled".
        /// </summary>
        private Type _iFunction = null;

        /// <summary>
        /// Any exception thrown by the demand, of whatever kind, yields false.
        /// </summary>
        private static bool CanWrite(string path) 
        {
            FileIOPermission f = new FileIOPermission(FileIOPermissionAccess.Write, path);
            try 
            {
                f.Demand();
                return true;
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// Needs Initialize to have run first, because Select on a null dictionary throws.
        /// </summary>
        public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
        {
            return _functions.Select(f => f.Key).ToArray();
        }

        /// <summary>
        /// Formats the message, adds the date, the time and an INFO tag, then appends the line as
        /// UTF-8. For example, LogInfo("{0} loaded", 3) writes "&lt;date&gt; &lt;time&gt; [INFO ] 3
        /// loaded". Every failure, including a bad format string, is swallowed, so logging never
        /// breaks the caller.
        /// </summary>
        public static void LogInfo(string format, params object[] list)
        {
            if (!CanWrite(LogFile))
                return;
            try
            {
                String line = String.Format(format, list);
                String time = System.DateTime.Now.ToLongTimeString();
                String date = System.DateTime.Now.ToShortDateString();
                line = String.Format("{0} {1} [INFO ] {2}{3}", date, time, line, Environment.NewLine);
                File.AppendAllText(LogFile, line, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same as LogInfo with an ERROR tag. The INFO tag is padded with a space so that both tags
        /// are seven characters wide.
        /// </summary>
        public static void LogError(string format, params object[] list)
        {
            if (!CanWrite(LogFile))
                return;
            try
            {
                String line = String.Format(format, list);
                String time = System.DateTime.Now.ToLongTimeString();
                String date = System.DateTime.Now.ToShortDateString();
                line = String.Format("{0} {1} [ERROR] {2}{3}", date, time, line, Environment.NewLine);
                File.AppendAllText(LogFile, line, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the archive entry by entry and puts each entry under destPath. Directories are
        /// created when missing, and files are copied in 2048-byte chunks until Read returns 0.
        /// Entries with empty names are skipped.
        /// </summary>
        private void Unzip(byte[] byteArray, string destPath) 
        {
            ZipInputStream s = new ZipInputStream( new MemoryStream( byteArray ) );
            ZipEntry theEntry;
            while ((theEntry = s.GetNextEntry()) != null) 
            {
                bool isFile = theEntry.IsFile;
                bool isDirectory = theEntry.IsDirectory;
                string fileName = theEntry.Name;
                if (String.IsNullOrEmpty(fileName))
                    continue;
                fileName = Path.Combine(destPath, fileName);
                try 
                {
                    if (isDirectory) 
                    {
                        if (!Directory.Exists(fileName)) 
                        {
                            Directory.CreateDirectory(fileName);
                        }
                    }
                    else
                        if (isFile) 
                        {
                            // A file that already exists is left untouched, and its entry's data
                            // is not read.
                            if (!File.Exists(fileName))
                            {
                                int size;
                                byte[] data = new byte[2048];
                                FileStream streamWriter = File.Create(fileName);
                                try
                                {
                                    // The last pass writes zero bytes, which leaves the file
                                    // unchanged.
                                    do 
                                    {
                                        size = s.Read(data, 0, data.Length);
                                        streamWriter.Write(data, 0, size);
                                    } while (size > 0);
                                }
                                finally
                                {
                                    streamWriter.Close();
                                }
                            }
                        }
                }
                catch (Exception e)
                {
                    // A partly written file is removed, so that the next start unpacks it again.
                    LogError("[Plugin.Unzip()] {0} {1}", fileName, e.Message);
                    if (isFile && File.Exists(fileName))
                        File.Delete(fileName);
                }
            }
            s.Close();
        }

        public void Initialize()
        {
            _functions = new Dictionary<TermInfo, Object>();
            Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            int daysSince2000 = assemblyVersion.Build; // days since 1 January 2000 
            int secondsSinceMidnight = assemblyVersion.Revision; // seconds since midnight, (multiply by 2 to get original)
            DateTime buildDate = new DateTime(2000, 1, 1).AddDays(daysSince2000 ).AddSeconds(secondsSinceMidnight * 2); 
            LogInfo("[Plugin.Initialize()] OS: {0}", Environment.OSVersion );
            LogInfo("[Plugin.Initialize()] .Net: {0}", Environment.Version );
            LogInfo("[Plugin.Initialize()] Is64Bit() = " + Is64Bit);
            LogInfo("{0}, version {1}, {2} {3}", AssemblyTitle, assemblyVersion, buildDate.ToLongDateString(), buildDate.ToLongTimeString() ); 
            // The current directory is saved because the try block changes it. It is restored
            // after the catch, whether loading succeeded or not.
            string currDir = Directory.GetCurrentDirectory();
            try
            {  
            if ( !Is64Bit && !IsRunningOnMono )
                {
                    // Entries whose files already exist are skipped, so files already on disk are
                    // never overwritten. A failing entry is logged and its partial file removed.
                    Unzip(Properties.Resources.octave, AssemblyDirectory);
                    // If the library is not in bin\win32 but sits beside the assembly, it is moved
                    // into place. Otherwise the thrown exception ends loading and is logged by the
                    // catch.
                    if ( !File.Exists( CppMathLibrary ) )
                    {
                        if ( File.Exists( Path.Combine( AssemblyDirectory, "cppmathlib32.dll" ) ) )
                            File.Move( Path.Combine( AssemblyDirectory, "cppmathlib32.dll" ), CppMathLibrary ); // for backward compatibility
                        else
                            throw new Exception( String.Format( "{0} not found.", Path.Combine( AssemblyDirectory, "cppmathlib32.dll" ) ) );
                    }
                    // The same folder is also made current around each NumericEvaluation call.
                    Directory.SetCurrentDirectory( Path.Combine( AssemblyDirectory, @"bin\win32" ) );
                    Assembly assembly = Assembly.LoadFile( CppMathLibrary );
                    _iFunction = assembly.GetType("CppMathLibrary.IFunction");
                    // Each class that implements IFunction and has a public static int[] field
                    // named Arguments gives one instance per array entry. Each instance is built
                    // with that value as its constructor argument and keyed by the TermInfo it
                    // returns for "ENG". A duplicate key makes Dictionary.Add throw, which sends
                    // control to the catch and keeps the entries added so far.
                    foreach (Type type in assembly.GetTypes())
                        if (type.IsClass && _iFunction.IsAssignableFrom(type))
                        {
                            FieldInfo finfo = type.GetField("Arguments", BindingFlags.GetField | BindingFlags.Static | BindingFlags.Public);
                            if (finfo == null)
                                continue;
                            int[] args = (int[])finfo.GetValue(null);
                            foreach (int arg in args)
                            {
                                object o = Activator.CreateInstance(type, new object[] { arg });
                                TermInfo termInfo = (TermInfo)_iFunction.InvokeMember("GetTermInfo", BindingFlags.InvokeMethod, null, o, new object[] { "ENG" });
                                _functions.Add(termInfo, o);
                            }
                        }
                    // NOTE: ~~~ global function list ~~~
                    foreach (var function in _functions)
                        LogInfo("[Plugin.Initialize()] {0}({1}) - {2}", function.Key.Text, function.Key.ArgsCount, function.Key.Description);
                }
            }
            catch ( Exception e )
            {
                // Only the message is logged. Whatever was loaded before the error stays
                // registered.
                LogError( "[Plugin.Initialize()] " + e.Message);
            }
            Directory.SetCurrentDirectory( currDir );
            // This line also runs after a caught error, so the count shows only the entries added
            // before any failure.
            LogInfo("[Plugin.Initialize()] Successfully. {0} function(s) loaded.", _functions.Count);
        }

        /// <summary>
        /// Returns false when nothing is loaded or when no registered term matches Text, Type and
        /// ArgsCount exactly. In all other cases the call is handed to the library instance.
        /// </summary>
        public bool TryEvaluateExpression(Entry value, Store context, out Entry result)
        {
            result = null;
            if (_iFunction == null)
                return false;
            KeyValuePair<TermInfo, Object> function = _functions.FirstOrDefault(k =>
                k.Key.Text.Equals(value.Text) && k.Key.Type == value.Type && k.Key.ArgsCount == value.ArgsCount);
            // FirstOrDefault returns a default pair (null key, null value) when nothing matches,
            // and comparing with a new default pair detects that case.
            if (function.Equals(new KeyValuePair<TermInfo, Object>()))
                return false;
            bool res = false;
            try
            {
                // The array carries the out parameter. InvokeMember writes the callee's out value
                // back into args[2], which is then copied to result.
                Object[] args = new Object[] { value, context, result };
                res = (bool)_iFunction.InvokeMember("TryEvaluateExpression", BindingFlags.InvokeMethod, null, function.Value, args);
                result = (Entry)args[2];
            }
            catch (Exception e)
            {
                // Reflection wraps the callee's exception, so the inner message is preferred and
                // the library's own error text reaches the host. It is logged, then rethrown as a
                // plain Exception.
                string msg = e.InnerException == null ? e.Message : e.InnerException.Message;
                LogError("[Plugin.TryEvaluateExpression()] {0}({1}) {2}", value.Text, value.ArgsCount, msg);
                throw new Exception(msg);
            }
            return res;
        }

        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            if (_iFunction == null)
                return false;
            // The lookup is the same as in TryEvaluateExpression, and the same default-pair check
            // follows.
            KeyValuePair<TermInfo, Object> function = _functions.FirstOrDefault(k =>
                k.Key.Text.Equals(value.Text) && k.Key.Type == value.Type && k.Key.ArgsCount == value.ArgsCount);
            if (function.Equals(new KeyValuePair<TermInfo, Object>()))
                return false;
            bool res = false;
            string currDir = Directory.GetCurrentDirectory();
            // The library folder is made current for the call. The saved directory is restored on
            // both the success path and the error path.
            Directory.SetCurrentDirectory(Path.Combine(AssemblyDirectory, @"bin\win32"));
            try
            {
                Object[] x = new Object[] { value, args, result };
                res = (bool)_iFunction.InvokeMember("NumericEvaluation", BindingFlags.InvokeMethod, null, function.Value, x);
                // The library's result must be a TNumber that wraps a TMatrix. When unit.Length is
                // 1, the single element is returned. For example, a 1x1 result becomes a scalar
                // while a 2x3 result is returned as a matrix.
                TMatrix m = (TMatrix)(((TNumber)x[2]).obj);
                result = m.unit.Length == 1 ? m.unit[0, 0] : (TNumber)m;
            }
            catch (Exception e)
            {
                string msg = e.InnerException == null ? e.Message : e.InnerException.Message;
                LogError("[Plugin.NumericEvaluation()] {0}({1}) {2}", value.Text, value.ArgsCount, msg);
                // Restored before rethrowing, because the line after the catch is skipped on this
                // path.
                Directory.SetCurrentDirectory(currDir);
                throw new Exception(msg);
            }
            Directory.SetCurrentDirectory(currDir);
            return res;
        }

        /// <summary>
        /// Deletes the log file, so the log lasts only as long as the plugin. Any error during
        /// deletion is ignored.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (File.Exists(LogFile))
                    File.Delete(LogFile);
            }
            catch
            {
            }
        }

    }
}
