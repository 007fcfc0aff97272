/*
 * Reads a schedule file beside the running executable and launches each listed program on its own
 * repeating timer until stopped. Start registers an event log source if needed and runs the
 * parsing and waiting on a BackgroundWorker. Each valid line becomes a HelperObject whose Timer
 * starts the process from the shared ProcessStartInfo. The worker then polls for cancellation,
 * disposes every timer and sets the volatile finished flag, which Stop waits on. Read and launch
 * errors go to the Application event log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
namespace com.bratanix
{
    /// <summary>
    /// One schedule entry: its parsed fields, the launch settings built from them, and the timer
    /// that keeps firing while the entry is referenced.
    /// </summary>
    public class HelperObject
    {
        public int minutes;
        public string command;
        public string arguments;
        public Timer timer;
        public ProcessStartInfo processinfo;
    }
    public class SelreTra
    {
        public static void Start()
        {
            if (!EventLog.SourceExists(STR_ZALTALINSched))
            {
                EventLog.CreateEventSource(STR_ZALTALINSched, "Application");
            }
            bw = new BackgroundWorker();
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            // Cleared before the worker runs, so a Stop called right after Start waits for cleanup
            // instead of returning at once.
            finished = false;
            bw.RunWorkerAsync();
        }

        private static void timercallback(object o)
        {
            // The state is the HelperObject handed to the Timer when the entry was scheduled.
            HelperObject helper = o as HelperObject;
            if (helper == null)
            {
                return;
            }

            try
            {
                Process p = new Process();
                p.StartInfo = helper.processinfo;
                p.Start();
                // Dispose only frees this handle; the started program keeps running on its own.
                p.Dispose();
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(STR_ZALTALINSched, e.Message, EventLogEntryType.Error);
            }
        }

        private static void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            finished = false;
            StreamReader reader = null;
            List<HelperObject> list = new List<HelperObject>();
            try
            {
                // If the file is missing or unreadable, the error is logged and the worker still
                // waits for cancellation with an empty list.
                reader = new StreamReader(File.Open(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "ZaltalinSched.txt"), FileMode.Open, FileAccess.Read, FileShare.Read));
                string s;
                while ((s = reader.ReadLine()) != null)
                {
                    // Splitting into at most three parts keeps any '|' inside the arguments;
                    // "5|cmd|a|b" yields arguments "a|b". Lines with fewer than two parts or a
                    // non-numeric, negative or too large first field are skipped.
                    string[] ar = s.Split(delim,3);
                    if (ar.Length >= 2)
                    {
                        int mins;
                        // The upper bound keeps mins * 60000 within int: 35791 gives 2147460000
                        // ms.
                        if (int.TryParse(ar[0], out mins) && mins >= 0 && mins <= int.MaxValue / 60000)
                        {
                            var taskinfo = new HelperObject
                            {
                                minutes = mins,
                                command = ar[1],
                                arguments =  ar.Length>=3?ar[2]:string.Empty
                            };
                            list.Add(taskinfo);
                            ProcessStartInfo processInfo = new ProcessStartInfo();
                            processInfo.FileName = taskinfo.command;
                            processInfo.Arguments = taskinfo.arguments;
                            processInfo.UseShellExecute = false;
                            processInfo.CreateNoWindow = true;
                            processInfo.RedirectStandardError = processInfo.RedirectStandardInput = processInfo.RedirectStandardOutput = false;
                            taskinfo.processinfo = processInfo;
                            // First run after one second, then every mins minutes, e.g. 5 gives
                            // 300000 ms; 0 disables the period, so the command runs only once.
                            taskinfo.timer = new Timer(timercallback, taskinfo, 1000, mins * 60000);
                        }
                    }
                }   
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(STR_ZALTALINSched, ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            
            // Timers fire on pool threads, so the worker just idles here to keep the schedule
            // alive until Stop cancels it.
            while (!bw.CancellationPending)
            {
                Thread.Sleep(500);
            }

            // Walking backwards lets RemoveAt drop each entry without shifting those not yet
            // visited.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                HelperObject q = list[i];
                q.processinfo = null;
                if (q.timer != null)
                {
                    q.timer.Dispose();
                }
                q.timer = null;
                list.RemoveAt(i);
            }
            // Releases the wait loop in Stop.
            finished = true;
        }

        public static void Stop()
        {
            // IsBusy is false once the worker has ended, so CancelAsync is only requested on a
            // running worker.
            if (bw != null && bw.IsBusy)
            {

                bw.CancelAsync();
            }
            // Blocks the caller until the worker has disposed all timers; if Start was never
            // called, finished stays true and this returns at once.
            while (!finished)
            {
                Thread.Sleep(500);
            }
        }

        private const string STR_ZALTALINSched = "ZALTALIN Scheduler";
        private static System.ComponentModel.BackgroundWorker bw = null;
        private static char[] delim = new char[] { '|' };
        /// <summary>
        /// Volatile so the polling loop in Stop sees the write made on the worker thread.
        /// </summary>
        private static volatile bool finished = true;
    }

}
