/*
 * Drains two shared queues of pending file-system changes into marker files in the configured
 * update directory. Watchers put changes into the static lowPriority or highPriority dictionaries
 * while holding the matching mutex. StartBackgroundService starts one worker thread per queue.
 * Each worker sleeps its own pause, takes the mutex, writes one file per queued change and clears
 * the queue. Each marker file is named by a hash of the changed path and holds the change kind and
 * the path. Stop only sets a flag, so a worker ends after its current sleep and pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;


namespace Lorraro.Watcher
{
    class BackgroundService
    {
        /// <summary>
        /// Both queues and their mutexes are static, so they outlive a restart, and new workers
        /// pick up whatever the previous ones left.
        /// </summary>
        public static Dictionary<string, PendingChange> lowPriority =  new Dictionary<string, PendingChange>();
        public static Dictionary<string, PendingChange> highPriority = new Dictionary<string, PendingChange>();
        public static Mutex lowMutex = new Mutex();
        public static Mutex highMutex = new Mutex();
        public static int s_id = 0;

        private class WatcherWorker
        {

            private int id;
            private bool finished;
            private int msPause;
            private FullConfiguration fullConfiguration;
            private Mutex mutex;
            private Dictionary<string,PendingChange> changes; 

            public WatcherWorker()
            {
                id=s_id++;
            }
            public void Stop()
            {
                 finished = true;
            }
            /// <summary>
            /// Runs until finished is set. The mutex is held for the whole write-and-clear pass, so
            /// producers in addToQueues block until every entry is written.
            /// </summary>
            public void ThreadStart()
            {
                while (!finished)
                {

                    try
                    {
                        CommonUtil.output("Sleeping " + msPause + " ms");
                        Thread.Sleep(msPause);
                        if (finished) // check again after pausing
                           break;

                        mutex.WaitOne();
                        try
                        {
                            IEnumerable<PendingChange> pendingChanges =changes.Values;
                            CommonUtil.output("Will Write All Changes. Id: "+id);
                            if (pendingChanges != null)
                            {
                                foreach (PendingChange pendingChange in pendingChanges)
                                {
                                    writeChangeToFileSystem(pendingChange.FileSystemEventArgs, fullConfiguration);
                                }
                                // Clear is reached only when every write succeeded. If one write
                                // throws, the whole queue stays, including entries already
                                // written, and all of them are written again on a later pass.
                                changes.Clear();
                            }
                        }
                        finally
                        {
                            mutex.ReleaseMutex();
                        }

                    }
                    catch (Exception ex)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }

            /// <summary>
            /// Writes one marker per change. For example, a change to C:\a\b.txt gives the text
            /// MODIFIED,C:\a\b.txt in a file inside UpdateDirectory named after the hash of that
            /// path.
            /// </summary>
            public static void writeChangeToFileSystem(FileSystemEventArgs e, FullConfiguration fullConfiguration)
            {
                string changeType= getModChangeString(e);


                int hash = hashCode(e.FullPath.ToCharArray(), e.FullPath.Length);
                string writeFileName = CommonUtil.appendFileToDirectory(fullConfiguration.UpdateDirectory, "" + hash);
                // StreamWriter replaces an existing file, so a later change to the same path, or
                // to any path with the same hash, overwrites the earlier marker.
                TextWriter updateFileWriter = new StreamWriter(writeFileName);
                CommonUtil.output("Will write to file " + writeFileName);

                updateFileWriter.Write(changeType);
                updateFileWriter.Close();

            }

            private static string getModChangeString(FileSystemEventArgs e)
            {
                string changeType = "";
                switch (e.ChangeType)
                {
                    case WatcherChangeTypes.Changed:
                        changeType = "MODIFIED"; break;
                    case WatcherChangeTypes.Created:
                        changeType = "CREATED"; break;
                    case WatcherChangeTypes.Deleted:
                        changeType = "DELETED"; break;
                    case WatcherChangeTypes.Renamed:
                        changeType = "RENAMEDNEWNAME"; break;
                    default:
                        changeType = "UNKNOWNCHANGE";
                        break;
                }
                return changeType + "," + e.FullPath;
            }
            /// <summary>
            /// Multiplies by 31 and adds each of the first size characters. For "ab", h becomes 97,
            /// then 31*97+98 = 3105. Long paths overflow int and wrap unless checked arithmetic is
            /// on, so a file name may start with a minus sign.
            /// </summary>
            private static int hashCode(char[] value, int size)
            {
                int h = 0;
                if (h == 0)
                {
                    int index = 0;
                    for (int i =size; i > 0; i--)
                    {
                        h = 31 * h + value[index++];
                    }
                }
                return h;
            }

            public void start( int msPause, FullConfiguration fullConfiguration, Mutex mutex, Dictionary<string, PendingChange> changes)
            {
                this.msPause = msPause;
                this.fullConfiguration = fullConfiguration;
                this.mutex = mutex;
                this.changes = changes;
                 // A new Thread is a foreground thread by default, so this loop keeps the process
                 // alive until stop is called and the current sleep ends.
                 Thread triageThread = new Thread(new ThreadStart(this.ThreadStart));
                 triageThread.Start();
            }

            public void stop()
            {
                finished = true;
            }
        }

        WatcherWorker low;
        WatcherWorker high;

        public void Stop()
        {
            low.stop();
            high.stop();
        }

        /// <summary>
        /// Pairs the low queue with LowPriority as its pause and the high queue with HighPriority.
        /// With the defaults, the high queue is flushed every minute and the low queue every two
        /// minutes.
        /// </summary>
        public void StartBackgroundService(FullConfiguration fullConfiguration)
        {
           low = new WatcherWorker();
           high = new WatcherWorker();
           low.start(fullConfiguration.LowPriority, fullConfiguration, lowMutex, lowPriority);
           high.start(fullConfiguration.HighPriority, fullConfiguration, highMutex, highPriority);
        }

    }
}
