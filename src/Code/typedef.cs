/*
 * Holds the data types and the per-directory watcher. WatchConfiguration names one directory to
 * watch. PendingChange carries one file-system event into the queues. FullConfiguration gathers
 * what the property file supplies: pauses, avoid lists, priority extensions, watched directories
 * and the update directory. SingleWatcher runs a FileSystemWatcher over one directory tree. Its
 * handler reloads the configuration when the property file changes, drops events for the update
 * directory and for any avoided file, pattern or directory, and queues the rest on
 * BackgroundService's high- or low-priority queue by file extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Lorraro.Watcher
{
    class WatchConfiguration
    {
        private DirectoryInfo directory;

        public DirectoryInfo Directory
        {
            get { return directory; }
            set { directory = value; }
        }
       



        public override string ToString()
        {
            return directory.ToString();
        }

        /// <summary>
        /// Compares the standardized full paths, ignoring case. The argument is cast directly, so
        /// it must be a non-null WatchConfiguration.
        /// </summary>
        public override bool Equals(Object obj)
        {
            WatchConfiguration compare = (WatchConfiguration)obj;
            if (!CommonUtil.StringCompareIgnoreCase(CommonUtil.standardizeDirectoryName(compare.directory.FullName),
                CommonUtil.standardizeDirectoryName(this.directory.FullName)))
            {
                return false;
            }
            return true;

        }


     

    }

    /// <summary>
    /// Wraps one event, keeping the args object as received; the worker later reads its FullPath
    /// and ChangeType.
    /// </summary>
    class PendingChange
    {
       private  FileSystemEventArgs fileSystemEventArgs;

       public FileSystemEventArgs FileSystemEventArgs
       {
           get { return fileSystemEventArgs; }
       }
        public PendingChange(FileSystemEventArgs fileSystemEventArgs)
       {
           this.fileSystemEventArgs = fileSystemEventArgs;
       }
    }


    /// <summary>
    /// Built by ConfigurationUtilities.CreateConfiguration. Values the property file leaves out
    /// keep the defaults below, and a reload replaces the whole object.
    /// </summary>
    class FullConfiguration
    {

        

        #region fields
        /// <summary>
        /// Write time of the property file when it was read; isPropertyFileUpdated compares against
        /// it.
        /// </summary>
        DateTime lastWriteTime;
        /// <summary>
        /// Pauses in milliseconds between queue flushes: 120000 for low priority and 60000 for
        /// high.
        /// </summary>
        private int lowPriority = 2 * 60 * 1000; // default of 2 minute
        private int highPriority = 1 * 60 * 1000; // default of 1 minutes
        /// <summary>
        /// Static, so it is shared by all instances; SingleWatcher reads it to skip its own log
        /// file.
        /// </summary>
        public static bool logging;
        private LinkedList<string> regexAvoid = new LinkedList<string>();
        private LinkedList<string> directoriesToAvoid = new LinkedList<string>();
        /// <summary>
        /// Upper case because addToQueues upper-cases the extension before calling Contains.
        /// </summary>
        private LinkedList<string> priorityExtensions = CommonUtil.MakeList<string>(new string[]{"TXT","DOC","PDF","HTML","HTM","PPT"}); 
        private List<WatchConfiguration> configurations = new List<WatchConfiguration>();
        private List<string> filesToAvoid = new List<string>();
        private string updateDirectory;
#endregion

#region properties
        public DateTime LastWriteTime
        {
            get { return lastWriteTime; }
            set { lastWriteTime = value; }
        }

        public int LowPriority
        {
            get { return lowPriority; }
            set { lowPriority = value; }
        }

        public int HighPriority
        {
            get { return highPriority; }
            set { highPriority = value; }
        }

        public static bool Logging
        {
            get { return logging; }
            set { logging = value; }
        }



        public LinkedList<string> RegexAvoid
        {
            get { return regexAvoid; }
            set { regexAvoid = value; }
        }

        
        public LinkedList<string> DirectoriesToAvoid
        {
            get { return directoriesToAvoid; }
            set { directoriesToAvoid = value; }
        }

        /// <summary>
        /// Full names of all watched directories, in configuration order. OnChanged uses them to
        /// find a watched directory deeper than an avoided one.
        /// </summary>
        public LinkedList<string> GetAllDirectories()
        {
            LinkedList<string> ret = new LinkedList<string>();
            foreach(WatchConfiguration ww in configurations)
            {
                ret.AddLast(ww.Directory.FullName);
            }
            return ret;
        }


        public string UpdateDirectory
        {
            get { return updateDirectory; }
            // Standardized on set, so the value read back may differ from the property text.
            set { updateDirectory = CommonUtil.standardizeDirectoryName(value); }
        }
        //
        // list of extensions upper or lower case that should be processed with the
        // priority given to HighPriority property.
        //
        public LinkedList<string> PriorityExtensions
        {
            get { return priorityExtensions; }
            set { priorityExtensions = value; }
        }


        public List<WatchConfiguration> Configurations
        {
            get { return configurations; }
            set { configurations = value; }
        }

        /// <summary>
        /// There is no setter. The constructor fills it with two fixed log files, which OnChanged
        /// compares against each event's path.
        /// </summary>
        public List<string> FilesToAvoid
        {
            get { return filesToAvoid; }
        }
        #endregion
        public FullConfiguration()
        {
            filesToAvoid.Add(@"C:\windows\WindowsUpdate.LOG");
            filesToAvoid.Add(@"c:\windows\system32\config\software.LOG");
        }
        public override string ToString()
        {
            string str="*** Watcher FullConfiguration ***\n\nupdateDirectory: "+updateDirectory+"\n";
            str += "priorityExtensions: " + CommonUtil.LinearFormatList(priorityExtensions) +"\n";
            str += "highPriorityPause: " + highPriority + " lowPriorityPause: " + lowPriority +"\n";
            str += "directoriesToAvoid: " + CommonUtil.LinearFormatList(directoriesToAvoid) +"\n";
            str += "regexAvoid: " + CommonUtil.LinearFormatList(regexAvoid) + "\n\n";
            str += "WatchConfigurations: \n";
            int count = 0;
            foreach (WatchConfiguration wc in Configurations)
            {
               // Numbering starts at #0 and follows configuration order.
               str+="#"+ count++ + " " + wc.ToString()+"\n";
            }
            return str;
        }


    }

    /// <summary>
    /// Watches one directory tree and feeds the shared queues. watch must run before Stop, because
    /// Stop uses the FileSystemWatcher that watch creates.
    /// </summary>
    class SingleWatcher
    {
        private FullConfiguration fullConfiguration;

            FileSystemWatcher myWatcher;
            DirectoryInfo directory;
            #region enums

            private enum ChangeType { ADDED, MODIFIED, DELETED, RENAMEDOLDNAME, RENAMEDNEWNAME };
            private enum PriorityType { LOW, HIGH };
            #endregion
            #region fields
            private bool finished;
            #endregion

            public SingleWatcher(FullConfiguration fullConfiguration, WatchConfiguration watchConfiguration)
            {
                this.directory = watchConfiguration.Directory;
                this.fullConfiguration = fullConfiguration;
            }

            /// <summary>
            /// Filters in a fixed order: own log file, stopped watcher, property-file change
            /// (reload and return), update directory, FilesToAvoid, RegexAvoid, then
            /// DirectoriesToAvoid. Only events that pass all of them are queued. Exceptions are
            /// logged and the event is dropped.
            /// </summary>
            private void OnChanged(object source, FileSystemEventArgs e)
            {
              
                // don't log myself.
                if (FullConfiguration.Logging && e.FullPath.Contains("watcher" + Path.DirectorySeparatorChar + "log.txt"))
                {
                    return;
                }

                if (finished)
                    return;



                try
                {
                    // see if they are watching the watcher directory.  We catch property file changes only
                    // if they are watching the directory the property file is in.
                    string pEventFileDir = CommonUtil.standardizeDirectoryName(e.FullPath.Replace("watcher.properties", ""));
                    // The event path loses its file name only if that name is watcher.properties.
                    // C:\cfg\watcher.properties gives C:\cfg\ on both sides, but only for a
                    // watcher rooted at that directory, which CreateConfiguration always adds.
                    string myPropFileDir = CommonUtil.standardizeDirectoryName(ConfigurationUtilities.getPropertyDirectoryLocation());
                    string thisDirectory = CommonUtil.standardizeDirectoryName(directory.FullName);
              

                    // If the event is about the the configuration, try to re-load the configuration and
                    // continue processing.
                    if (myPropFileDir.Equals(pEventFileDir) && thisDirectory.Equals(pEventFileDir))
                     {
                         // sleep a little because file might be midwrite.  No other good way to do this.
                         Thread.Sleep(2500); 

                         CommonUtil.output("Notified by file system of changes. Will check...");
                         // The reload runs on this event's thread. When the file really changed,
                         // it stops every watcher, this one included, before watching again.
                         Program.singleton.checkForConfigurationChanges();
                         return;
                     }

                    // Always avoid the directory for the updates if they are watching it.
                    if (CommonUtil.directoryIsOrContains(fullConfiguration.UpdateDirectory, e.FullPath))
                    {
                        // Workers write their marker files there, so queuing these events would
                        // feed the watcher its own output.
                        return;
                    }

                    foreach (string s in fullConfiguration.FilesToAvoid)
                    {
                        if (CommonUtil.FilesEqual(e.FullPath, s))
                        {
                            return;
                        }
                    }

                    // AVOID regex files
                    if ( CommonUtil.GetRegexMatch(fullConfiguration.RegexAvoid, e.FullPath) != null)
                    {
                        return;
                    }

                        //AVOID files in directories to avoid
                    string matchDir = CommonUtil.directoryIsOrContains(fullConfiguration.DirectoriesToAvoid, e.FullPath, true);
                    if (matchDir != null)
                    {
                        // Find all matching directories including longest matching.
                        // If there is a longer matching from the avoid directory.  Then
                        // treat this as a file to process.  This lets us avoid on logs/log/*, but
                        // process logs/* instead.
                        string longestMatch =CommonUtil.directoryIsOrContains(fullConfiguration.GetAllDirectories(), e.FullPath, true);
                        String large = CommonUtil.standardizeDirectoryName(longestMatch);
                        String small = CommonUtil.standardizeDirectoryName(matchDir);

                        // Take avoided C:\logs and watched C:\logs\keep: the watched name is
                        // longer, so C:\logs\keep\a.txt is queued. A null large means no watched
                        // directory matched, so the event is skipped.
                        if (large == null || large.Length <= small.Length)
                        { 
                           CommonUtil.output("Avoiding: "+e.FullPath +"  possible longer: "+large+"\n");
                           return;
                        }
                    }
                    /////
                    // Save the changes.  If the change is real, cash it the queues
                    /////



                        WatcherChangeTypes change = e.ChangeType;
                        CommonUtil.output(e.ChangeType + " " + e.FullPath + " " + change+ " from base: "+directory.FullName);
                        // Events are queued under their full path, so repeated events for one file
                        // between flushes share a queue key.
                        PendingChange pendingChange  = new  PendingChange(e);

                        addToQueues(pendingChange);
                    





                }
                catch (Exception ex)
                {
                    CommonUtil.error("Exception Handled: "+ex.Message);
                }
            }

            /**
             * Put the pending change into the queues.  Some thing may go to the high priority queue
             * (if the extension matches) and others go to the low priority queue.
             * 
          */
            private void addToQueues(PendingChange pendingChange)
            {
                // FileInfo.Extension includes the dot, so Report.Pdf gives .Pdf, then Pdf, then
                // PDF. PDF is in the default list, so that file goes high. A name with no
                // extension gives an empty string and goes low unless the list has an empty entry.
                string extension = new FileInfo(pendingChange.FileSystemEventArgs.FullPath).Extension;
                extension = extension.TrimStart('.');
                if (fullConfiguration.PriorityExtensions.Contains(extension.ToUpper()))
                {
                     // Each queue is touched only while holding its own mutex, the same one the
                     // worker holds while flushing.
                     BackgroundService.highMutex.WaitOne();
                     CommonUtil.SafeAdd(BackgroundService.highPriority,
                         pendingChange.FileSystemEventArgs.FullPath, pendingChange);
                     if (!Program.serviceMode)
                         CommonUtil.output("High priority: "+CommonUtil.FormatDictionary(BackgroundService.highPriority));
                     BackgroundService.highMutex.ReleaseMutex();
                }
                else
                {
                            BackgroundService.lowMutex.WaitOne();
                            CommonUtil.SafeAdd(BackgroundService.lowPriority,
                                pendingChange.FileSystemEventArgs.FullPath, pendingChange);
                            if (!Program.serviceMode)
                                CommonUtil.output("Low priority: "+ CommonUtil.FormatDictionary(BackgroundService.lowPriority));
                            BackgroundService.lowMutex.ReleaseMutex();
                }
            }


            internal void Stop()
            {
                // Disabling events stops new callbacks, and finished makes handlers already
                // running return without queuing.
                myWatcher.EnableRaisingEvents = false;
                finished = true;
            }

            internal void watch()
            {
               
                myWatcher = new FileSystemWatcher(directory.FullName);

                // File names, directory names and last-write times are watched, across all
                // subdirectories because IncludeSubdirectories is set.
                myWatcher.NotifyFilter = (   NotifyFilters.FileName
                | NotifyFilters.DirectoryName
                | NotifyFilters.LastWrite
                       );      


                // Add event handlers.
                myWatcher.Created +=new FileSystemEventHandler(this.OnChanged);
                myWatcher.IncludeSubdirectories = true;
                myWatcher.EnableRaisingEvents = true ;
                myWatcher.Deleted +=new FileSystemEventHandler(this.OnChanged);
                // Renamed passes RenamedEventArgs, whose FullPath is the new name, which is why
                // the worker labels it RENAMEDNEWNAME.
                myWatcher.Renamed +=new RenamedEventHandler(this.OnChanged);
                myWatcher.Changed +=new FileSystemEventHandler(this.OnChanged);
                
            }



        }

   
}
