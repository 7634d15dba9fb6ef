/*
 * Runs a Windows service that takes URL-to-image jobs from a WCF listener and runs them as
 * external converter processes. OnStart creates an Images folder beside the assembly, hooks the
 * listener's events, starts a half-second timer and opens the host. Requests queue jobs in a
 * per-caller subfolder, report pending counts, list finished .jpg files or delete one. Each timer
 * tick retires finished or overdue jobs, starts queued ones up to the active limit, and deletes
 * images at least three days old. After startup, every read or change of the two job lists takes
 * locker, because listener callbacks and the timer run on different threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Timers;
using WcfHTMLSpooler;


namespace SysaRio
{
    public partial class HTMLSpoolerService : ServiceBase
    {
        /// <summary>
        /// Limit on converter processes running at once; further jobs wait in waitList in arrival
        /// order.
        /// </summary>
        private const int maxActiveItems = 5;
        /// <summary>
        /// Minutes a job may run before the timer kills it. A job started 5.5 minutes ago gives
        /// TotalMinutes 5.5 &gt; 5 and is killed; one at exactly 5 is not.
        /// </summary>
        private const int maxWaitTime = 5;

        //Service host
        ServiceHost shost;

        //processing
        private object locker = new object(); 
        private List<ConvertItem> waitList;
        private List<ConvertItem> activeList;
        WcfHTMLSpooler.HTMLSpooler spoolerListener;
        string outputDir;
        System.Timers.Timer aTimer;

        public HTMLSpoolerService()
        {
            InitializeComponent();           
        }

        protected override void OnStart(string[] args)
        {
            //Get the starting directory
            string assemblyPath = Assembly.GetExecutingAssembly().CodeBase;
            assemblyPath = new Uri(assemblyPath).LocalPath;
            // The trailing separator lets later code append a caller ID and a file name by plain
            // concatenation.
            outputDir = Path.Combine(Path.GetDirectoryName(assemblyPath), "Images") + Path.DirectorySeparatorChar;
            if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);

            //setup the processing
            waitList = new List<ConvertItem>();
            activeList = new List<ConvertItem>();
            spoolerListener = new WcfHTMLSpooler.HTMLSpooler();
            spoolerListener.OnAddConvert += new WcfHTMLSpooler.AddConvertEvent(spoolerListener_OnAddConvert);
            spoolerListener.OnWaitingCount += new WcfHTMLSpooler.DataEvent(spoolerListener_OnWaitingCount);
            spoolerListener.OnReadyItems += new WcfHTMLSpooler.DataEvent(spoolerListener_OnReadyItems);
            spoolerListener.OnDeleteFile += new WcfHTMLSpooler.DeleteEvent(spoolerListener_OnDeleteFile);

            //Start the timer
            aTimer = new System.Timers.Timer();
            aTimer.Interval = 500;
            aTimer.Elapsed += new ElapsedEventHandler(aTimer_Elapsed);
            aTimer.Enabled = true;

            //start the host listener
            shost = new ServiceHost(spoolerListener);
            shost.Open();
        }

        void spoolerListener_OnDeleteFile(Guid callerID, string sFileName)
        {
            string folder = outputDir + callerID.ToString() + Path.DirectorySeparatorChar;
            string fName = folder + sFileName;
            // Rejects names that resolve outside the caller's folder, such as ones containing
            // "..\".
            if (!IsInsideFolder(folder, fName)) return;
            if (File.Exists(fName)) File.Delete(fName);
        }

        /// <summary>
        /// Resolves both paths to absolute form and compares them case-insensitively. The root is
        /// made to end with a separator so that a sibling folder with a longer name cannot match.
        /// For example, folder Images\abc\ with path Images\abc\..\x.jpg resolves to Images\x.jpg,
        /// which lacks the prefix, so the result is false. A malformed path makes GetFullPath
        /// throw, which also gives false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                string root = Path.GetFullPath(folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        void aTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Disabled while the tick runs so that a slow pass cannot overlap the next one;
            // finally re-enables it even if a step throws.
            aTimer.Enabled = false;
            try
            {
                //Check for active items
                lock (locker)
                {
                    // Walks backwards so that RemoveAt does not shift items not yet visited.
                    for (int x = activeList.Count - 1; x >= 0; x--)
                    {
                        try
                        {
                            var ci = activeList[x];
                            if (ci.Completed)
                                activeList.RemoveAt(x);
                            else
                            {
                                //Check the timeout
                                TimeSpan ts = DateTime.Now - ci.StartTime;
                                if (ts.TotalMinutes > maxWaitTime)
                                {
                                    // Kills the overdue process; the item is dropped without a
                                    // Success result.
                                    ci.Dispose();
                                    activeList.RemoveAt(x);
                                }
                            }
                        }
                        catch { }
                    }

                    //More active items?
                    while (activeList.Count < maxActiveItems)
                    {
                        if (waitList.Count > 0)
                        {
                            var ci = waitList[0];
                            activeList.Add(ci);
                            waitList.RemoveAt(0);
                            ci.Run();
                        }
                        else break;
                    }
                }

                //Last - check for files in the ouput directory that are too old
                string[] dirs = Directory.GetDirectories(outputDir);
                foreach (var d in dirs)
                {
                    //Check the directory
                    var files = Directory.GetFiles(d, "*.jpg");
                    foreach (var f in files)
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(f);
                            TimeSpan ts = DateTime.Now - fi.CreationTime;
                            if (ts.TotalDays >= 3) fi.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                aTimer.Enabled = true;
            }
        }

        void spoolerListener_OnReadyItems(Guid callerID, SimpleArgument arg)
        {
            try
            {
                // Returns the full paths of every .jpg in the caller's folder. A caller with no
                // folder yet gets an empty array from the catch.
                arg.readyItems = Directory.GetFiles(outputDir + callerID.ToString(), "*.jpg");
            }
            catch
            {
                arg.readyItems = new string[0];
            }
        }

        /// <summary>
        /// Counts the caller's queued and running jobs. A job leaves the count only when a timer
        /// tick finds it completed or timed out.
        /// </summary>
        void spoolerListener_OnWaitingCount(Guid callerID, SimpleArgument arg)
        {
            //Initialize the count and check the wait list
            lock (locker)
            {
                arg.waitingCount = 0;
                for (int x = 0; x < waitList.Count; x++)
                {
                    try
                    {
                        if (waitList[x].CallerID == callerID)
                            arg.waitingCount++;
                    }
                    catch { }
                }
                for (int x = 0; x < activeList.Count; x++)
                {
                    try
                    {
                        if (activeList[x].CallerID == callerID)
                            arg.waitingCount++;
                    }
                    catch { }
                }
            }
        }

        private void spoolerListener_OnAddConvert(Guid callerID, string URL, string outputFileName)
        {
            //create the output folder
            string folder = outputDir + callerID.ToString() + Path.DirectorySeparatorChar;
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            //Create and save the process
            if (!IsInsideFolder(folder, folder + outputFileName)) return;
            var cpr = new ConvertItem(URL, folder + outputFileName);
            cpr.CallerID = callerID;
            lock (locker) waitList.Add(cpr);
        }

        /// <summary>
        /// Closes the host first to stop new requests, then stops the timer and kills running
        /// converters; queued jobs are never started.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                shost.Close();
            }
            catch { }
            aTimer.Enabled = false;
            lock (locker)
            {
                //go thru the lists and kill the processes
                for (int x = activeList.Count - 1; x >= 0; x--)
                {
                    activeList[x].Dispose();
                }
            }
        }
    }
}
