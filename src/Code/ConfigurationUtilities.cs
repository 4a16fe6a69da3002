/*
 * Locates watcher.properties and turns it into a FullConfiguration. The path comes from the
 * WATCHER_PROPERTIES environment variable or from a fixed default. CreateConfiguration waits for
 * the file, records its last write time, parses it, and fills in the update directory, the watched
 * directories (always led by the property file's own directory), the avoid lists, the priority
 * extensions, the pauses and the logging flag. isPropertyFileUpdated later compares the recorded
 * time with the file's current time, so callers can tell when to rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lorraro.Watcher;

namespace Lorraro.Watcher
{
    class ConfigurationUtilities
    {
        public static string getPropertyDirectoryLocation()
        {
            // Strips the file name from the path, so C:\cfg\watcher.properties becomes C:\cfg\. A
            // path whose file has another name comes back unchanged.
            return getPropertyFileLocation().Replace("watcher.properties", "");
        }
        public static string getPropertyFileLocation()
        {
            string setting = System.Environment.GetEnvironmentVariable("WATCHER_PROPERTIES");
            if (!CommonUtil.empty(setting))
                return setting;
            OperatingSystem os = System.Environment.OSVersion;
            string propFile = @"C:\Program Files\LorraRo\DesktopIRIS\data\watcher\watcher.properties";
            // Major versions 5 and 6 get the same default as every other version; only the unknown
            // case logs an error.
            if (os.Version.Major == 6)
            {
                return propFile;  // Vista
            }
            else if (os.Version.Major == 5)
            { 
                return propFile;  // XP
            }
            else
            { 
                CommonUtil.error("Unknown version: " + os.Version.Major +"; will default to property file "+ propFile);
                return propFile;
            }
        }

     
        public static FullConfiguration CreateConfiguration()
        {
            string filename = ConfigurationUtilities.getPropertyFileLocation();
            FullConfiguration fc = new FullConfiguration();
            CommonUtil.waitForFileToExist(filename);
            // Recorded before the file is read, so a write that lands during parsing still shows
            // up later as a changed timestamp.
            fc.LastWriteTime = new FileInfo(filename).LastWriteTime;
            Dictionary<string, string> propData = null;

            propData = CommonUtil.getPropertiesFromFile(filename);
            // Retries once after 5 s. A second failure returns null, which restart ignores.
            if (propData == null)
            {
                Thread.Sleep(5000);
                propData = CommonUtil.getPropertiesFromFile(filename);
                if (propData == null)
                   return null;
            }

            // A missing key throws, while a present but empty updateDirectory is only logged.
            if (!propData.ContainsKey("directories") || !propData.ContainsKey("updateDirectory"))
            {
                throw new Exception("directories and updateDirectory must be defined in watcher.properties; example:\ndirectories=c:\\dir1,c:\\dir2\nupdateDirectory=c:\\updates\n");
            }

            string updateDirectory = propData["updateDirectory"];
            if (CommonUtil.empty(updateDirectory))
            {
                CommonUtil.error("No updateDirectory defined in properties file");
            }

            fc.UpdateDirectory = updateDirectory;


            string[] watchedDirectories = CommonUtil.split(propData["directories"], ',');
            List<String> dirList = new List<string>();
            // Always watch mine.
          
            dirList.Add(ConfigurationUtilities.getPropertyDirectoryLocation());

            if (watchedDirectories != null)
            {
                foreach (string d in watchedDirectories)
                {
                    dirList.Add(d);
                }
            }

            // Blank entries are skipped and the rest are trimmed, so "c:\dir1, c:\dir2" yields two
            // directories. Existence is checked later, in startSingleWatchers.
            foreach (string d in dirList)
            {
                if (!CommonUtil.empty(d))
                {
                    string dTrim = d.Trim();
                    DirectoryInfo dir = new DirectoryInfo(dTrim);

                    WatchConfiguration wc = new WatchConfiguration();
                    wc.Directory = dir;
                    fc.Configurations.Add(wc);
                }
            }


            if (propData.ContainsKey("directoriesToAvoid"))
            {
                // Blank entries are dropped and the rest standardized. The default empty list is
                // replaced only when something remains.
                LinkedList<string> directoriesList =  CommonUtil.ArrayToList(CommonUtil.split(propData["directoriesToAvoid"], ','));
                LinkedList<string> standardList = new LinkedList<string> ();
                foreach(string d in directoriesList)
                {
                    if (d.Trim().Length == 0)
                        continue;

                    standardList.AddLast(CommonUtil.standardizeDirectoryName(d));
                }

                directoriesList = standardList;
                if (!CommonUtil.Empty<string>(directoriesList))
                    fc.DirectoriesToAvoid = directoriesList;

                
            }

            if (propData.ContainsKey("regexToAvoid"))
            {
                LinkedList<string> regexAvoid = CommonUtil.ArrayToList<string>(CommonUtil.split(propData["regexToAvoid"], ','));
                if (!CommonUtil.Empty<string>(regexAvoid))
                    fc.RegexAvoid =regexAvoid;
            }

            if (propData.ContainsKey("priorityExtensions"))
            {
                // Upper-cased before splitting, so txt,pdf becomes TXT and PDF, matching the
                // upper-cased extension that addToQueues looks up.
                LinkedList<string> priorityExtensions = CommonUtil.ArrayToList<string>(CommonUtil.split(propData["priorityExtensions"].ToUpper(), ','));
                if (!CommonUtil.Empty<string>(priorityExtensions))
                    fc.PriorityExtensions = priorityExtensions;
            }

            if (propData.ContainsKey("lowPriorityPause"))
            {
                // Values are milliseconds, since they go straight to Thread.Sleep in the
                // background workers.
                fc.LowPriority = CommonUtil.SafeParseInt(propData["lowPriorityPause"], fc.LowPriority);
            }

            if (propData.ContainsKey("highPriorityPause"))
            {
                fc.HighPriority = CommonUtil.SafeParseInt(propData["highPriorityPause"], fc.HighPriority);
            }

            if (propData.ContainsKey("logging"))
            {
                // Logging is static, so this sets it for every configuration, and an earlier true
                // stays true if a later file omits the key.
                FullConfiguration.Logging= CommonUtil.SafeParseBool(propData["logging"], false); 

            }

            return fc;
  

        }

        /// <summary>
        /// Any difference counts as an update, including an older timestamp. A missing file reports
        /// no update, so deleting the file leaves the running configuration in place.
        /// </summary>
        internal static bool isPropertyFileUpdated(FullConfiguration current)
        {
            FileInfo newFileInfo = new FileInfo(getPropertyFileLocation());
            if (!newFileInfo.Exists)
                return false;
            if (current.LastWriteTime.Equals(newFileInfo.LastWriteTime))
                return false;

            return true;

        }
    }
}
