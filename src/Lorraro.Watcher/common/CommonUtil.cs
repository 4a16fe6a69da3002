/*
 * Static helpers shared across the watcher. Logging sends messages to a log file, the console or
 * the Windows event log, depending on FullConfiguration.Logging and Program.serviceMode.
 * Properties text in key=value form is parsed into a dictionary, and each line and any failure is
 * reported through the same logging methods. Directory paths are normalized by
 * standardizeDirectoryName before the ordinal prefix checks that decide containment. The remaining
 * members are small list, dictionary, string and parsing helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Lorraro.Watcher
{
	internal class CommonUtil
	{
		/// <summary>
		/// Returns true if file/directory is hidden, or is contained within a directory that is hidden.
		/// </summary>
		public static bool HiddenOrUnderneathHiddenDirectories(string file)
		{
			// The file's own Hidden attribute is checked only when a file exists at the path;
			// directories skip this and the loop starts from their parent.
			if (File.Exists(file))
			{
				if ((File.GetAttributes(file) & FileAttributes.Hidden) == FileAttributes.Hidden)
				{
					return true;
				}
			}

			FileInfo f = new FileInfo(file);
			DirectoryInfo d = f.Directory;
			// Walks upward from the containing directory. A hidden directory counts only if it has
			// a parent, so a hidden root returns false and stops the walk.
			while (d != null)
			{
				if ((d.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
				{
					if (d.Parent != null)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					d = d.Parent;
				}
			}
			return false;
		}
		public static void output(string output)
		{
			if (FullConfiguration.Logging)
			{
				// Only output adds a newline for the log file; info and error append their text as
				// given.
				writeToFile(ConfigurationUtilities.getPropertyDirectoryLocation() + "log.txt", output + "\n");
			}
			Console.WriteLine(output);
		}
		public static void info(string info)
		{
			if (FullConfiguration.Logging)
			{
				// With logging on, info goes to the file and the console and never to the event
				// log.
				writeToFile(ConfigurationUtilities.getPropertyDirectoryLocation() + "log.txt", info);
				Console.WriteLine(info);
				return;
			}

			// The event log is used only in service mode with logging off. If writing to it
			// throws, the exception message is printed instead.
			if (!Program.serviceMode)
			{
				Console.WriteLine(info);
				return;
			}
			else
			{
				try
				{
					evt.WriteEntry(info, EventLogEntryType.Information);
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
			}
		}
		public static void error(string error)
		{
			if (FullConfiguration.Logging)
			{
				writeToFile(ConfigurationUtilities.getPropertyDirectoryLocation() + "log.txt", error);
				Console.WriteLine(error);
				return;
			}

			if (!Program.serviceMode)
			{
				Console.WriteLine(error);
				return;
			}
			else
			{
				try
				{
					evt.WriteEntry(error, EventLogEntryType.Error);
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
			}
		}
		public static void writeToFile(string file, string text)
		{
			// Any text containing the target path is dropped, so a message that mentions the log
			// file's own path is never written to it.
			if (text.Contains(file))
			{
                return;
			}

			try
			{
				System.IO.File.AppendAllText(file, text);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error on writing log file: " + e.Message);
			}
		}
		public static string[] split(string str, char c)
		{
			return str.Split(new char[] { c });
		}
		/// <summary>
		/// A single event log instance shared by info and error.
		/// </summary>
		public static System.Diagnostics.EventLog evt = new System.Diagnostics.EventLog("DesktopIrisService");
        public static Dictionary<string, string> getPropertiesFromFile(string fileName)
		{
			try
			{
				// Any read or parse failure is reported through error and gives null rather than
				// an empty dictionary.
				TextReader tr = new StreamReader(fileName);
				string text = tr.ReadToEnd();
				tr.Close();
				return getProperties(text);
			}
			catch (Exception e)
			{
				error(e.Message);
				return null;
			}
		}
		public static Dictionary<string, string> getProperties(string text)
		{
			Dictionary<string, string> properties = new Dictionary<string, string>();
			// Splitting only on '\n' leaves '\r' on values from CRLF text, so "port=80\r\n" yields
			// the value "80\r".
			string[] lines = split(text, '\n');
			foreach (string line in lines)
			{
				output("Line: " + line);
				try
				{
					// The split is at the first '=' only, so "url=a=b" gives key "url" and value
					// "a=b". A line without '=' throws on index 1 and a duplicate key throws in
					// Add; both are logged and skipped, and the first value stays.
					string[] keyValuePair = line.Split(new char[] { '=' }, 2);
					properties.Add(keyValuePair[0], keyValuePair[1]);
				}
				catch (Exception e)
				{
					error(e.Message);
				}
			}
			return properties;
		}
		internal static bool empty(string str)
		{
            if (str == null || str.Trim().Length == 0)
            {
                return true;
            }
            return false;
		}
		internal static string getDirectory(string file)
		{
			FileInfo fi = new FileInfo(file);
			return fi.Directory.FullName;
		}
		internal static string standardizeDirectoryName(string directory)
		{
			if (directory == null)
			{
				return null;
			}
			// A separator is appended before DirectoryInfo resolves a relative path. The drive
			// letter is then uppercased and every trailing separator removed, so "c:\Temp\"
			// becomes "C:\Temp" and "C:\" becomes "C:".
			directory = directory.Trim();
			if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				directory += Path.DirectorySeparatorChar;
			}
            directory = new DirectoryInfo(directory).FullName;

			directory = directory.Trim();
			if (directory.Length > 2 && directory[1] == ':')
			{
				directory = char.ToUpper(directory[0]) + directory.Substring(1, directory.Length - 1);
			}
			while (directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				directory = directory.Remove(directory.Length - 1);
			}
			return directory;
		}
		internal static string appendFileToDirectory(string dir, string file)
		{
            string d;
            if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                d = dir + Path.DirectorySeparatorChar;
            }
            else
            {
                d = dir;
            }
            return d + file;
		}
		internal static bool directoryIsOrContains(string baseDir, string contains)
		{

            contains = standardizeDirectoryName(contains);
            baseDir = standardizeDirectoryName(baseDir);
			// The separator appended to baseDir stops "C:\Data" from matching "C:\Database". The
			// comparison is ordinal, so case matters except for the normalized drive letter.
			if (contains == baseDir || contains.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// When returnLongest is false, the first matching base in iteration order is returned.
		/// When it is true, the longest match wins and ties keep the earlier one. The base is
		/// returned as given, not in standardized form.
		/// </summary>
		internal static string directoryIsOrContains(ICollection<string> baseDirs, string contains, bool returnLongest)
		{
			if (baseDirs == null)
			{
				return null;
			}
            string returnStr = null;
			foreach (string baseDir in baseDirs)
			{
				if (directoryIsOrContains(baseDir, contains))
				{
					if (returnLongest)
					{
						if (returnStr == null)
						{
							returnStr = baseDir;
						}
						else if (returnStr != null)
						{
							if (baseDir.Length > returnStr.Length)
							{
                                returnStr = baseDir;
							}
						}
					}
					else
					{
						return baseDir;
					}
				}
			}
			return returnStr;
		}
		internal static bool StringCompareIgnoreCase(string s1, string s2)
		{
            // This equality check also covers both values being null.
            if (s1 == s2)
            {
                return true;
            }

            if (s1 == null || s2 == null)
            {
                return false;
            }

            if (s1.Equals(s2,StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
			return false;
		}
		internal static bool FilesEqual(string f1, string f2)
		{
			return StringCompareIgnoreCase(f1,f2);
		}
		internal static void waitForFileToExist(string propertyFileLocation)
		{
			// Polls every two seconds with no timeout, blocking the calling thread until the file
			// appears.
			while (true)
			{
                FileInfo f = new FileInfo(propertyFileLocation);
				if (f.Exists)
				{
					return;
				}
                output("Waiting for properties file...");
                Thread.Sleep(2000);
			}
		}
		internal static string GetRegexMatch(LinkedList<string> listOfRegexes, string toMatchAgainst)
		{
			if (listOfRegexes == null)
			{
				return null;
			}
			foreach (string regex in listOfRegexes)
			{
                // Patterns are not anchored, so they may match anywhere in the input. The result
                // is the first matching pattern string in list order, not the matched text.
                Match m = Regex.Match(toMatchAgainst, regex);
                if (m.Success)
                {
                    return regex;
                }
			}
			return null;
		}
        internal static LinkedList<T1> MakeList<T1>(params T1[] objs)
        {
            LinkedList<T1> l = new LinkedList<T1>();
            foreach (T1 obj in objs)
            {
                l.AddLast(obj);
            }
            return l;
        }
        internal static LinkedList<T> ArrayToList<T>(T[] array)
		{
			LinkedList<T> l = new LinkedList<T>();
			foreach (T obj in array)
			{
				l.AddLast(obj);
			}
			return l;
		}
        internal static bool Empty<T>(LinkedList<T> list)
        {
            if (list == null)
            {
                return true;
            }
            if (list.Count == 0)
            {
                return true;
            }
            return false;
        }
        internal static string LinearFormatList<T>(LinkedList<T> list)
        {
            string s = "[";
            int i = 0;
            foreach (T key in list)
            {
                s += key.ToString();
                i++;
                // Comparing the running count with Count keeps a trailing separator off the
                // result, so three items give "[1, 2, 3]".
                if (i < list.Count)
                {
                    s += ", ";
                }
            }
            s += "]";
            return s;
        }
        internal static string FormatDictionary<T1, T2>(Dictionary<T1, T2> dictionary)
        {
            string s = "";
            foreach (T1 key in dictionary.Keys)
            {
                T2 value = dictionary[key];
                // Each entry goes on its own line as "key => value", with null shown as "null".
                s += ToStringSafe(key) + " => " + ToStringSafe(value) + "\n";
            }
            return s;
        }
        public static string ToStringSafe(object obj)
        {
            if (obj == null)
            {
                return "null";
            }
            return obj.ToString();
        }
        public static Dictionary<T1, T2> SafeAdd<T1, T2>(Dictionary<T1, T2> dictionary, T1 key, T2 val)
        {
            if (dictionary == null)
                return null;
            // Replaces an existing value rather than throwing, and returns the same dictionary
            // instance.
            if (dictionary.ContainsKey(key))
            {
                dictionary.Remove(key);
            }
            dictionary.Add(key, val);
            return dictionary;
        }
        internal static int SafeParseInt(string str, int defaultInt)
        {
            try
            {
                // Null, malformed or overflowing input all fall back to the default, so both "abc"
                // and "2147483648" return defaultInt.
                return int.Parse(str);
            }
            catch (Exception)
            {
                return defaultInt;
            }
        }
        internal static bool SafeParseBool(string str, bool defaultBool)
        {
            // Matching is exact and case-sensitive, so "True" or " true" returns defaultBool.
            if ( "true".Equals(str) )
            {
                return true;
            }
            else if ( "false".Equals(str) )
            {
                return false;
            }

            return defaultBool;
        }
	}
}
