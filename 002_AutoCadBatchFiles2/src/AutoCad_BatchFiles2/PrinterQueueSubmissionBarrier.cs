/*
 * Tells a newly printed job apart from the jobs already waiting in a Windows printer queue.
 * Snapshot lists the queue's current jobs through winspool EnumJobs to form a baseline.
 * StartMonitoring then starts a receipt watcher for the source file and wraps it, with the
 * baseline's job ids and a deadline, in a Monitor. The caller then either waits for the new job or
 * cancels. Monitor.WaitForReceipt skips jobs that are in the baseline, and any failure reaches the
 * caller as PrinterQueueSubmissionCannotConfirmException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using CadRoadReferenceCenterline.BatchPlot;

namespace CadRoadReferenceCenterline.OfficeWorker
{
    /// <summary>Confirms that a Windows printer queue received the job an Office PrintOut submits.</summary>
    internal interface IPrinterQueueSubmissionBarrier
    {
        /// <summary>The jobs in the queue now (the baseline a new job is told apart from).</summary>
        IList<PrinterQueueJobEvidence> Snapshot(string windowsPrinterQueue);

        /// <summary>Starts watching the queue before the submission.</summary>
        IPrinterQueueSubmissionMonitor StartMonitoring(
            string windowsPrinterQueue,
            string sourcePath,
            IList<PrinterQueueJobEvidence> baseline,
            DateTime startedUtc,
            TimeSpan timeout);
    }

    /// <summary>
    /// In the implementation here, CancelAndJoin and Dispose both release the receipt watcher, and
    /// WaitForReceipt fails once the watcher has been released.
    /// </summary>
    internal interface IPrinterQueueSubmissionMonitor : IDisposable
    {
        /// <summary>Stops watching (the submission failed).</summary>
        void CancelAndJoin();

        /// <summary>The new job of the source document; PrinterQueueSubmissionCannotConfirmException when none came.</summary>
        PrinterQueueJobEvidence WaitForReceipt();
    }

    /// <summary>The document may have been submitted, but the queue did not confirm a job for it.</summary>
    internal sealed class PrinterQueueSubmissionCannotConfirmException : Exception
    {
        public PrinterQueueSubmissionCannotConfirmException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The queue's jobs through winspool EnumJobs; the new job through the winspool change notifications of
    /// WinSpoolCadPrinterQueueReceiptMonitor, matched by the source file's name and not in the baseline.
    /// </summary>
    internal sealed class WinSpoolPrinterQueueSubmissionBarrier : IPrinterQueueSubmissionBarrier
    {
        /// <summary>
        /// This is the Win32 ERROR_INSUFFICIENT_BUFFER code, which EnumJobs reports when the buffer
        /// is too small, setting needed to the size it requires.
        /// </summary>
        private const int ErrorInsufficientBuffer = 122;

        public IList<PrinterQueueJobEvidence> Snapshot(string windowsPrinterQueue)
        {
            IntPtr printer;
            // A failed open throws before the try, so the finally closes only a handle that was
            // actually opened.
            if (!OpenPrinter(windowsPrinterQueue, out printer, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenPrinter failed: " + windowsPrinterQueue);
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // The first call passes no buffer and a size of 0. On insufficient buffer, the
                // loop frees any old buffer, allocates exactly needed bytes and retries, and it
                // repeats if the queue grew between calls. Any other error throws.
                int needed, returned, size = 0;
                // Arguments: firstJob 0 and jobCount int.MaxValue ask for every job; level 1
                // selects JOB_INFO_1 records.
                while (!EnumJobs(printer, 0, int.MaxValue, 1, buffer, size, out needed, out returned))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ErrorInsufficientBuffer) throw new Win32Exception(error, "EnumJobs failed: " + windowsPrinterQueue);
                    if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                    buffer = Marshal.AllocHGlobal(needed);
                    size = needed;
                }
                List<PrinterQueueJobEvidence> jobs = new List<PrinterQueueJobEvidence>();
                // The records lie back to back, so record i starts at buffer + i × itemSize. Their
                // string fields point into the same buffer, which is why the buffer is freed only
                // after every record has been read.
                int itemSize = Marshal.SizeOf(typeof(JobInfo1));
                for (int i = 0; i < returned; i++)
                {
                    JobInfo1 job = (JobInfo1)Marshal.PtrToStructure(IntPtr.Add(buffer, i * itemSize), typeof(JobInfo1));
                    SystemTime t = job.Submitted;
                    // Winspool gives Submitted in UTC, so it is kept as a UTC DateTime. DayOfWeek
                    // is not used.
                    jobs.Add(new PrinterQueueJobEvidence(job.JobId, job.Document,
                        new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, t.Milliseconds, DateTimeKind.Utc)));
                }
                return jobs.AsReadOnly();
            }
            finally
            {
                // The buffer is freed before the printer handle is closed; the buffer is still
                // IntPtr.Zero if the first call succeeded.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                ClosePrinter(printer);
            }
        }

        public IPrinterQueueSubmissionMonitor StartMonitoring(
            string windowsPrinterQueue,
            string sourcePath,
            IList<PrinterQueueJobEvidence> baseline,
            DateTime startedUtc,
            TimeSpan timeout)
        {
            // The deadline counts from startedUtc, not from this call. For example, startedUtc
            // 10:00:00 with a 30 s timeout gives 10:00:30, even if monitoring starts at 10:00:05.
            return new Monitor(
                windowsPrinterQueue,
                WinSpoolCadPrinterQueueReceiptMonitor.Start(windowsPrinterQueue, sourcePath),
                baseline,
                startedUtc.Add(timeout));
        }

        /// <summary>
        /// Wraps the receipt watcher with the baseline and a single deadline that covers all of its
        /// waits.
        /// </summary>
        private sealed class Monitor : IPrinterQueueSubmissionMonitor
        {
            private readonly string _queue;
            private readonly HashSet<int> _baseline = new HashSet<int>();
            private readonly DateTime _deadlineUtc;
            /// <summary>
            /// This field is set to null by Dispose, and WaitForReceipt checks for null to refuse
            /// use after release.
            /// </summary>
            private ICadPrinterQueueReceiptMonitor _receipts;

            internal Monitor(string queue, ICadPrinterQueueReceiptMonitor receipts, IList<PrinterQueueJobEvidence> baseline, DateTime deadlineUtc)
            {
                _queue = queue;
                _receipts = receipts;
                _deadlineUtc = deadlineUtc;
                // A null baseline counts as empty, so the first job that arrives is accepted.
                foreach (PrinterQueueJobEvidence job in baseline ?? new PrinterQueueJobEvidence[0]) _baseline.Add(job.JobId);
            }

            public PrinterQueueJobEvidence WaitForReceipt()
            {
                try
                {
                    if (_receipts == null) throw new ObjectDisposedException("Monitor");
                    while (true)
                    {
                        // The remaining time is recomputed on every pass, so skipped baseline jobs
                        // use up the same deadline. For example, if a baseline job arrives 12 s
                        // into a 30 s window, the next wait gets 18 s.
                        TimeSpan remaining = _deadlineUtc - DateTime.UtcNow;
                        if (remaining <= TimeSpan.Zero) throw new TimeoutException("No new job of the document reached the queue in time.");
                        PrinterQueueJobEvidence job = _receipts.WaitForReceipt(remaining);
                        // A job id in the baseline was already queued before the submission, so
                        // the loop keeps waiting for a different one.
                        if (!_baseline.Contains(job.JobId)) return job;
                    }
                }
                catch (Exception error)
                {
                    // Every failure, including the disposed and timeout cases thrown just above,
                    // becomes this exception with the queue name and the original message
                    // attached.
                    throw new PrinterQueueSubmissionCannotConfirmException(
                        "无法确认打印队列已接收Office作业：" + _queue + "；" + error.Message, error);
                }
            }

            /// <summary>
            /// Cancelling only releases the watcher; there is no separate thread for it to join.
            /// </summary>
            public void CancelAndJoin()
            {
                Dispose();
            }

            public void Dispose()
            {
                // After the first call the field is null, so a second Dispose does nothing.
                if (_receipts != null) _receipts.Dispose();
                _receipts = null;
            }
        }

        /// <summary>
        /// The field order and the Unicode CharSet follow JOB_INFO_1W, so PtrToStructure reads each
        /// LPWSTR field into a managed string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JobInfo1
        {
            public int JobId;
            public string PrinterName;
            public string MachineName;
            public string UserName;
            public string Document;
            public string Datatype;
            public string StatusText;
            public int Status;
            public int Priority;
            public int Position;
            public int TotalPages;
            public int PagesPrinted;
            public SystemTime Submitted;
        }

        /// <summary>
        /// The layout follows SYSTEMTIME, which has eight 16-bit fields in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime
        {
            public short Year;
            public short Month;
            public short DayOfWeek;
            public short Day;
            public short Hour;
            public short Minute;
            public short Second;
            public short Milliseconds;
        }

        /// <summary>
        /// SetLastError = true keeps the Win32 error so that Marshal.GetLastWin32Error can report
        /// it after a failed call.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnumJobsW")]
        private static extern bool EnumJobs(IntPtr printer, int firstJob, int jobCount, int level, IntPtr jobs, int size, out int needed, out int returned);
    }
}
