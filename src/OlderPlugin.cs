/*
 * Adapts a library loaded by reflection to the SMath plugin interfaces. Initialize logs the
 * version, unpacks an embedded archive beside the assembly, loads the pointer-size-specific
 * library and caches its TermsHandled array, which GetTermsHandled then returns. Each evaluation
 * call reloads the same file, finds the entry whose text and argument count match the incoming
 * function term, and forwards to the library's static method of the same name. Info and error
 * lines go to log.txt beside the assembly, and Dispose deletes that file. GetTermsHandled returns
 * null until Initialize has run.
 */
namespace OctaveCppMathLibrary
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Security.Permissions;
	using System.Text;
	using SMath.Manager;
	using SMath.Math;
	using SMath.Math.Numeric;

	public class Plugin : IPluginLowLevelEvaluation, IPluginHandleEvaluation, IDisposable, IPlugin, IPluginMathNumericEvaluation
	{
		public static string AssemblyDirectory
		{
			get
			{
				// CodeBase is a URI, so it is turned into a local path before the directory is
				// taken.
				return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			}
		}

		public static bool Is64Bit
		{
			get
			{
				// This reports the bitness of the running process: IntPtr is 8 bytes in a 64-bit
				// process and 4 bytes in a 32-bit one.
				return Marshal.SizeOf(typeof(IntPtr)) == 8;
			}
		}

		public static string LogFile
		{
			get
			{
				return Path.Combine(AssemblyDirectory, "log.txt");
			}
		}

		public static string OctaveConfigFile
		{
			get
			{
				return Path.Combine(AssemblyDirectory, "octave.xml");
			}
		}

		public static string CppMathLibrary
		{
			get
			{
				// In a 32-bit process this resolves to cppmathlib32.dll in the assembly's
				// directory.
				return Path.Combine(AssemblyDirectory, string.Format("cppmathlib{0}.dll", Is64Bit ? "64" : "32"));
			}
		}

		private TermInfo[] _terms;

		/// <summary>
		/// This runs a code-access demand for write permission on the path, not a real write. Any
		/// exception counts as false, so logging is skipped quietly rather than failing.
		/// </summary>
		private static bool CanWrite(string path)
		{
			var writePermission = new FileIOPermission(FileIOPermissionAccess.Write, path);

			try
			{
				writePermission.Demand();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
		{
			return _terms;
		}

		public string AssemblyTitle
		{
			get
			{
				object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
				if (attributes.Length > 0)
				{
					AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
					// An empty title falls through to the file name taken from CodeBase, the same
					// as when the attribute is missing.
					if (titleAttribute.Title != "")
					{
						return titleAttribute.Title;
					}
				}
				return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
			}
		}

		public static void LogInfo(string text)
		{
			if (!CanWrite(LogFile))
			{
				return;
			}
			// Each entry is one line: short date, long time, the level tag and the text, appended
			// as UTF-8.
			File.AppendAllText(LogFile, string.Format("{0} {1} [INFO ] {2}{3}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), text, Environment.NewLine), Encoding.UTF8);
		}

		public static void LogError(string text)
		{
			if (!CanWrite(LogFile))
			{
				return;
			}
			File.AppendAllText(LogFile, string.Format("{0} {1} [ERROR] {2}{3}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), text, Environment.NewLine), Encoding.UTF8);
		}

		/// <summary>
		/// SharpZipLib is loaded from embedded resource bytes and driven entirely through
		/// reflection. Entries with empty names are skipped. Directories and files that already
		/// exist are left untouched, so a later run never overwrites files that are already on
		/// disk.
		/// </summary>
		public static void Unzip(byte[] byteArray, string destPath)
		{
			var assemblySharpZipLib = Assembly.Load(Properties.Resources.SharpZipLib);
			var zipInputStreamType = assemblySharpZipLib.GetType("ICSharpCode.SharpZipLib.Zip.ZipInputStream");
			var zipInputStream = Activator.CreateInstance(zipInputStreamType, new object[] { new MemoryStream(byteArray) });
			var zipEntryType = assemblySharpZipLib.GetType("ICSharpCode.SharpZipLib.Zip.ZipEntry");
			object theEntry;
			while ((theEntry = zipInputStreamType.InvokeMember("GetNextEntry", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, zipInputStream, null)) != null)
			{
				bool isFile = (bool)zipEntryType.GetProperty("IsFile").GetValue(theEntry, null);
				bool isDir = (bool)zipEntryType.GetProperty("IsDirectory").GetValue(theEntry, null);
				string fileName = (string)zipEntryType.GetProperty("Name").GetValue(theEntry, null);
				if (!string.IsNullOrEmpty(fileName))
				{
					fileName = Path.Combine(destPath, fileName);
					try
					{
						if (isDir)
						{
							if (Directory.Exists(fileName))
							{
								continue;
							}
							Directory.CreateDirectory(fileName);
						}
						else if (isFile)
						{
							if (File.Exists(fileName))
							{
								continue;
							}
							int size;
							byte[] data = new byte[2048];
							FileStream fileStream = File.Create(fileName);
							try
							{
								do
								{
									// Data is copied in 2048-byte chunks until Read returns 0. The
									// final Write of 0 bytes changes nothing.
									size = (int)zipInputStreamType.InvokeMember("Read", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, zipInputStream, new object[] { data, 0, data.Length });
									fileStream.Write(data, 0, size);
								}
								while (size > 0);
							}
							finally
							{
								fileStream.Close();
							}
						}
					}
					catch (Exception)
					{
						// A partly written file is removed, so that the next start unpacks it again.
						if (isFile && File.Exists(fileName))
						{
							File.Delete(fileName);
						}
					}
				}
			}
			zipInputStreamType.InvokeMember("Close", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, zipInputStream, null);
		}

		public void Initialize()
		{
			Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
			int build = assemblyVersion.Build;
			int revision = assemblyVersion.Revision;
			// The build number counts days from the base date, and the revision counts two-second
			// steps. For example, build 100 and revision 1800 give the base date plus 100 days and
			// one hour (3600 seconds).
			DateTime buildDate = new DateTime(2000, 1, 1);
			buildDate = buildDate.AddDays(build);
			buildDate = buildDate.AddSeconds(2 * revision);
			LogInfo(string.Format("{0}, version {1}, {2} {3}", AssemblyTitle, assemblyVersion, buildDate.ToLongDateString(), buildDate.ToLongTimeString()));
			// The empty array is set before the try block, so if loading fails, GetTermsHandled
			// and the final log line still see zero terms instead of null.
			_terms = new TermInfo[0];

			try
			{
				Unzip(Properties.Resources.octave, AssemblyDirectory);
				LogInfo("[Plugin.Initialize()] Is64Bit() = " + Is64Bit);
				// In a 64-bit process this throw goes to the catch below, so no library is loaded
				// and _terms stays empty.
				if (Is64Bit)
				{
					throw new Exception("64bit platform not supported.");
				}
				var asm = Assembly.LoadFile(CppMathLibrary);
				var type = asm.GetType("CppMathLibrary.Manager");
				// Initialize
				type.InvokeMember("Initialize", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, null);
				_terms = (TermInfo[])type.GetField("TermsHandled", BindingFlags.GetField | BindingFlags.Public | BindingFlags.Static).GetValue(null);
				foreach (var term in _terms)
				{
					LogInfo(string.Format("[Plugin.Initialize()] {0}({1}) - {2}", term.Text, term.ArgsCount, term.Description));
				}
			}
			catch (Exception ex)
			{
				LogError("[Plugin.Initialize()] " + ex.Message);
			}
			// This line runs after both success and failure and reports whatever count _terms
			// holds.
			LogInfo(string.Format("[Plugin.Initialize()] Successfully. {0} functions loaded.", _terms.Length));
		}

		public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
		{
			if (root.Type != TermType.Function)
			{
				return false;
			}
			var asm = Assembly.LoadFile(CppMathLibrary);
			var type = asm.GetType("CppMathLibrary.Manager");
			var terms = (TermInfo[])type.GetField("TermsHandled", BindingFlags.GetField | BindingFlags.Public | BindingFlags.Static).GetValue(null);
			foreach (var term in terms)
			{
				// Each library entry is turned into a function Term with that entry's argument
				// count, so a name with the wrong number of arguments finds no match and the
				// method returns false.
				var x = new Term(term.Text, TermType.Function, term.ArgsCount);
				if (x.Equals(root))
				{
					// Reflection writes ref parameters back into this array, so the library's
					// output is read from p[3] after the call.
					object[] p = new object[] { root, args, context, result };
					bool success = false;
					try
					{
						success = (bool)type.InvokeMember("ExpressionEvaluation", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, p);
						result = (Term[])p[3];
					}
					catch (Exception ex)
					{
						LogError("[Plugin.ExpressionEvaluation()] " + string.Format("{0}({1}) {2}", root.Text, root.ArgsCount, ex.Message));
					}
					// If the call throws, the error is logged and false is returned.
					return success;
				}
			}
			return false;
		}

		public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
		{
			if (value.Type != TermType.Function)
			{
				return false;
			}
			var asm = Assembly.LoadFile(CppMathLibrary);
			var type = asm.GetType("CppMathLibrary.Manager");
			TermInfo[] terms = (TermInfo[])type.GetField("TermsHandled", BindingFlags.GetField | BindingFlags.Public | BindingFlags.Static).GetValue(null);
			foreach (TermInfo term in terms)
			{
				Term x = new Term(term.Text, TermType.Function, term.ArgsCount);
				if (x.Equals(value))
				{
					object[] p = new object[] { value, args, result };
					bool success = false;
					try
					{
						success = (bool)type.InvokeMember("NumericEvaluation", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, p);
						// The numeric result is written back through p[2] in the same way as the
						// expression result above.
						result = (TNumber)p[2];
					}
					catch (Exception ex)
					{
						LogError("[Plugin.NumericEvaluation()] " + string.Format("{0}({1}) {2}", value.Text, value.ArgsCount, ex.Message));
					}
					return success;
				}
			}
			return false;
		}

		/// <summary>
		/// Any failure to delete the log file is ignored, so disposing never throws.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (File.Exists(LogFile))
				{
					File.Delete(LogFile);
				}
			}
			catch
			{ }
		}
		
	}
}
