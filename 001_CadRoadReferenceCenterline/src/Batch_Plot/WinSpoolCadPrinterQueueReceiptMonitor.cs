/*
 * Confirms that a plot reached a Windows printer queue. Start opens the queue and registers a
 * change notification for added and changed jobs that asks only for the job document field.
 * WaitForReceipt waits on that handle and reads each notification. It decodes the fields through
 * PrinterQueueNotificationDecoder and returns the first job whose document name contains the
 * drawing's file name. The printer handle, change handle and unmanaged option buffers stay in
 * fields until Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public interface ICadPrinterQueueReceiptMonitor : IDisposable
    {
        PrinterQueueJobEvidence WaitForReceipt(TimeSpan timeout);
    }

    /// <summary>
    /// Watches a Windows printer queue (winspool change notifications on the job document field) for the job that
    /// the next plot of a drawing adds, and returns it as evidence that the queue received it.
    /// </summary>
    public sealed class WinSpoolCadPrinterQueueReceiptMonitor : ICadPrinterQueueReceiptMonitor
    {
        /// <summary>
        /// Both change kinds are requested so a matching job can be seen when it is added or when
        /// it changes later.
        /// </summary>
        private const int PrinterChangeAddJob = 0x00000100;
        private const int PrinterChangeSetJob = 0x00000200;
        private const ushort JobNotifyType = 1;
        private const uint WaitObject0 = 0;
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        /// <summary>
        /// File name only, without directory, because it is matched as a substring of the queue's
        /// document name; empty when no path was given.
        /// </summary>
        private readonly string _drawingName;
        private IntPtr _printer;
        private IntPtr _change;
        /// <summary>
        /// The option buffers are kept because the same options pointer is passed again to
        /// FindNextPrinterChangeNotification and must stay allocated until Dispose.
        /// </summary>
        private IntPtr _options;
        private IntPtr _types;
        private IntPtr _fields;

        private WinSpoolCadPrinterQueueReceiptMonitor(string drawingPath)
        {
            _drawingName = Path.GetFileName(drawingPath ?? string.Empty);
        }

        public static ICadPrinterQueueReceiptMonitor Start(string windowsPrinterQueue, string drawingPath)
        {
            if (string.IsNullOrEmpty(windowsPrinterQueue)) throw new ArgumentException("Windows printer queue is required.", "windowsPrinterQueue");
            var monitor = new WinSpoolCadPrinterQueueReceiptMonitor(drawingPath);
            // If any step fails, the partly built monitor is disposed before the exception is
            // rethrown, so no printer handle or buffer stays open.
            try
            {
                if (!OpenPrinter(windowsPrinterQueue, out monitor._printer, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenPrinter failed: " + windowsPrinterQueue);
                monitor._options = monitor.CreateOptions();
                // Failure may come back as INVALID_HANDLE_VALUE or as zero, so both are treated as
                // failure.
                monitor._change = FindFirstPrinterChangeNotification(monitor._printer, PrinterChangeAddJob | PrinterChangeSetJob, 0, monitor._options);
                if (monitor._change == InvalidHandle || monitor._change == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "FindFirstPrinterChangeNotification failed: " + windowsPrinterQueue);
                return monitor;
            }
            catch
            {
                monitor.Dispose();
                throw;
            }
        }

        public PrinterQueueJobEvidence WaitForReceipt(TimeSpan timeout)
        {
            Stopwatch timer = Stopwatch.StartNew();
            while (timer.Elapsed < timeout)
            {
                // Each wait gets the remaining time, at least 1 ms. A timeout or a failed wait
                // leaves the loop and ends in a TimeoutException.
                uint wait = WaitForSingleObject(_change, (uint)Math.Max(1d, (timeout - timer.Elapsed).TotalMilliseconds));
                if (wait != WaitObject0) break;
                int cause;
                IntPtr info;
                // Reading the notification resets the handle for the next wait and returns a
                // winspool buffer, which the finally block frees even when a match returns early.
                if (!FindNextPrinterChangeNotification(_change, out cause, _options, out info))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "FindNextPrinterChangeNotification failed.");
                try
                {
                    foreach (PrinterQueueJobEvidence evidence in PrinterQueueNotificationDecoder.Decode(ReadFields(info), DateTime.UtcNow))
                    {
                        // With no drawing name, the first decoded job is returned. Otherwise the
                        // name must occur in the document name, ignoring case.
                        if (_drawingName.Length == 0 || evidence.DocumentName.IndexOf(_drawingName, StringComparison.OrdinalIgnoreCase) >= 0)
                            return evidence;
                    }
                }
                finally
                {
                    if (info != IntPtr.Zero) FreePrinterNotifyInfo(info);
                }
            }
            throw new TimeoutException("Windows 打印队列未在 " + timeout.TotalSeconds + " 秒内确认收到作业：" + _drawingName);
        }

        public void Dispose()
        {
            // Each resource is released only if it was acquired, and every field is zeroed
            // afterwards, so Dispose works on a partly started monitor and can run twice.
            if (_change != IntPtr.Zero && _change != InvalidHandle) FindClosePrinterChangeNotification(_change);
            if (_printer != IntPtr.Zero) ClosePrinter(_printer);
            if (_options != IntPtr.Zero) Marshal.FreeHGlobal(_options);
            if (_types != IntPtr.Zero) Marshal.FreeHGlobal(_types);
            if (_fields != IntPtr.Zero) Marshal.FreeHGlobal(_fields);
            _change = _printer = _options = _types = _fields = IntPtr.Zero;
        }

        // PRINTER_NOTIFY_OPTIONS with one PRINTER_NOTIFY_OPTIONS_TYPE asking for the job document field.
        private IntPtr CreateOptions()
        {
            // Offsets follow the PRINTER_NOTIFY_OPTIONS_TYPE and PRINTER_NOTIFY_OPTIONS layouts,
            // whose pointer members sit at different offsets in 32- and 64-bit processes.
            bool wide = IntPtr.Size == 8;
            _fields = Marshal.AllocHGlobal(2);
            Marshal.WriteInt16(_fields, (short)PrinterQueueNotificationDecoder.JobDocumentField);
            int typeSize = wide ? 24 : 20;
            _types = Marshal.AllocHGlobal(typeSize);
            for (int i = 0; i < typeSize; i++) Marshal.WriteByte(_types, i, 0);
            // Type goes at offset 0, Count 1 at offset 12 and the field-list pointer at 16; the
            // reserved members stay zero.
            Marshal.WriteInt16(_types, 0, (short)JobNotifyType);
            Marshal.WriteInt32(_types, 12, 1);
            Marshal.WriteIntPtr(_types, wide ? 16 : 16, _fields);
            int optionsSize = wide ? 24 : 16;
            IntPtr options = Marshal.AllocHGlobal(optionsSize);
            for (int i = 0; i < optionsSize; i++) Marshal.WriteByte(options, i, 0);
            // Version 2 and Flags 0 are followed by Count 1 at offset 8, then the pointer to the
            // single type entry at 16 on 64-bit or 12 on 32-bit.
            Marshal.WriteInt32(options, 0, 2);
            Marshal.WriteInt32(options, 8, 1);
            Marshal.WriteIntPtr(options, wide ? 16 : 12, _types);
            return options;
        }

        // PRINTER_NOTIFY_INFO: Version, Flags, Count, then PRINTER_NOTIFY_INFO_DATA items.
        private static IList<PrinterQueueNotificationField> ReadFields(IntPtr info)
        {
            var fields = new List<PrinterQueueNotificationField>();
            if (info == IntPtr.Zero) return fields;
            bool wide = IntPtr.Size == 8;
            // Items start after a 12-byte header, padded to 16 on 64-bit. Each
            // PRINTER_NOTIFY_INFO_DATA is 20 or 32 bytes, with the job id at 8 and the string
            // pointer at 16 or 24.
            int header = wide ? 16 : 12, itemSize = wide ? 32 : 20, bufferOffset = wide ? 24 : 16;
            int count = Marshal.ReadInt32(info, 8);
            for (int index = 0; index < count; index++)
            {
                IntPtr item = IntPtr.Add(info, header + index * itemSize);
                ushort type = (ushort)Marshal.ReadInt16(item, 0);
                ushort field = (ushort)Marshal.ReadInt16(item, 2);
                int jobId = Marshal.ReadInt32(item, 8);
                IntPtr text = Marshal.ReadIntPtr(item, bufferOffset);
                // Only job items with a string buffer are kept; the text is copied into a managed
                // string before the caller frees the buffer.
                if (type == JobNotifyType && text != IntPtr.Zero)
                    fields.Add(new PrinterQueueNotificationField(jobId, field, Marshal.PtrToStringUni(text)));
            }
            return fields;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern IntPtr FindFirstPrinterChangeNotification(IntPtr printer, int filter, int options, IntPtr notifyOptions);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool FindNextPrinterChangeNotification(IntPtr change, out int cause, IntPtr notifyOptions, out IntPtr notifyInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool FindClosePrinterChangeNotification(IntPtr change);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool FreePrinterNotifyInfo(IntPtr notifyInfo);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    }
}
