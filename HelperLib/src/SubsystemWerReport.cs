/*
 * Wraps the native Windows Error Reporting calls behind a disposable report object and turns each
 * nonzero result into an exception that carries a Win32Exception. The constructor copies a
 * WER_REPORT_INFORMATION into unmanaged memory and creates the report handle. SetParam and AddFile
 * then attach data to that handle. Submit sends the report, skipping any report whose parameter
 * values match one already submitted in this process. Close or Dispose releases the handle, so
 * callers construct, set parameters, submit, then dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace HelperLib
{
	/// <summary>
	/// Holds the event type and report type passed to WerReportCreate and the flags later passed to
	/// WerReportSubmit.
	/// </summary>
	public class WerReportOptions
	{
		public string EventType;
		public NativeMethods.WER_REPORT_TYPE ReportType;
		/// <summary>
		/// By default the report is queued, submitted out of process, and submitted with the
		/// no-close-UI flag; callers can replace these before Submit.
		/// </summary>
		public NativeMethods.WER_SUBMIT_FLAGS SubmitFlags =
			NativeMethods.WER_SUBMIT_FLAGS.WER_SUBMIT_QUEUE |
			NativeMethods.WER_SUBMIT_FLAGS.WER_SUBMIT_OUTOFPROCESS |
			NativeMethods.WER_SUBMIT_FLAGS.WER_SUBMIT_NO_CLOSE_UI;

		public WerReportOptions(string EventType)
		{
			this.EventType = EventType;
		}
	}

	public class WerReport : IDisposable
	{
		private IntPtr ReportHandle;
		private WerReportOptions Options;
		private bool disposed = false;
		/// <summary>
		/// Keeps every parameter value by name so Submit can build its duplicate-detection key;
		/// being sorted, the key order follows parameter names rather than call order.
		/// </summary>
		private SortedList<string, string> Parameters = new SortedList<string, string>();

		/// <summary>
		/// Shared by all instances in the process and guarded by a lock on itself; it records every
		/// key that has already been submitted.
		/// </summary>
		private static Dictionary<string, bool> SubmittedReports = new Dictionary<string, bool>();

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(Boolean disposing)
		{
			// The flag is set only after the close call succeeds, so a failed close throws and
			// leaves the object able to try again.
			if (!disposed)
			{
				int result = NativeMethods.WerReportCloseHandle(ReportHandle);
				if (result != 0)
				{
					var err = new Win32Exception(result);
					throw new Exception(string.Format("WerReportCloseHandle: Error: {0}", err.Message), err);
				}

				disposed = true;
			}
		}

		~WerReport()
		{
			// Runs only if Dispose was never called, because Dispose suppresses finalization.
			Dispose(false);
		}

		// This exposes WerReportAddFile
		public void AddFile(string fileName, NativeMethods.WER_FILE_TYPE fileType = NativeMethods.WER_FILE_TYPE.WerFileTypeOther, NativeMethods.WER_FILE_FLAGS fileFlags = NativeMethods.WER_FILE_FLAGS.NONE)
		{
			int hr = NativeMethods.WerReportAddFile(ReportHandle, fileName, fileType, fileFlags);

			if (hr != 0)
			{
				var err = new Win32Exception(hr);
				throw new Exception(string.Format("WerReportAddFile: Failed for file {0}, Error: {1}", fileName, err.Message), err);
			}
		}

		// Create a report with the given EventType
		public WerReport(WerReportOptions options, string eventName, string appName = "", string appPath = "", string description = "")
		{
			Options = options;

			// WER_REPORT_INFORMATION
			NativeMethods.WER_REPORT_INFORMATION reportInfo = new NativeMethods.WER_REPORT_INFORMATION();

			reportInfo.dwSize = Marshal.SizeOf(typeof(NativeMethods.WER_REPORT_INFORMATION));
			reportInfo.wzFriendlyEventName = eventName;
			reportInfo.wzApplicationName = appName;
			reportInfo.wzApplicationPath = appPath;
			reportInfo.wzDescription = description;

			// The structure is marshalled into a temporary unmanaged buffer for the call, and the
			// finally block frees it whether creation succeeds or throws.
			IntPtr ptrReportInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.WER_REPORT_INFORMATION)));
			try
			{
				Marshal.StructureToPtr(reportInfo, ptrReportInfo, false);

				int result = NativeMethods.WerReportCreate(Options.EventType, Options.ReportType, ptrReportInfo, ref ReportHandle);

				if (result != 0)
				{
					// Creation failed, so there is no handle to close; suppressing finalization
					// stops the finalizer from closing an unset handle.
					GC.SuppressFinalize(this);
					var err = new Win32Exception(result);
					throw new Exception(string.Format("WerReportCreate: Error: {0}", err.Message), err);
				}
			}
			catch (DllNotFoundException ex)
			{
				GC.SuppressFinalize(this);

				throw new Exception(string.Format("WerReportCreate: Error: {0}", ex.Message), ex);
			}
			finally
			{
				Marshal.FreeHGlobal(ptrReportInfo);
			}
		}

		public void Close()
		{
			Dispose(true);
		}

		public void Submit()
		{
			string key = "";
			// The key joins values in name order, so parameters b="x" and a="y" give the key "yx".
			foreach (string p in Parameters.Values)
			{
				key += p;
			}

			// Checking and adding under one lock lets only one report per key reach
			// WerReportSubmit, even across threads.
			lock (SubmittedReports)
			{
				if (SubmittedReports.ContainsKey(key))
				{
					return;
				}

				SubmittedReports.Add(key, true);
			}

			// WerReportSubmit - result
			NativeMethods.WER_SUBMIT_RESULT result = 0;
			int err = NativeMethods.WerReportSubmit(this.ReportHandle, NativeMethods.WER_CONSENT.WerConsentApproved, this.Options.SubmitFlags, ref result);
			if (err != 0)
			{
				var ex = new Win32Exception(err);
				throw new Exception(string.Format("WerReportSubmit: Error: {0}", ex.Message), ex);
			}

			// Only queued and uploaded results return normally; every other listed result becomes
			// an exception, and any unlisted value falls through silently.
			switch (result)
			{
				case NativeMethods.WER_SUBMIT_RESULT.WerCustomAction:
					throw new Exception("WerReportSubmit: Error reporting can be customized.");

				case NativeMethods.WER_SUBMIT_RESULT.WerDisabled:
					throw new Exception("WerReportSubmit: Error reporting was disabled.");

				case NativeMethods.WER_SUBMIT_RESULT.WerDisabledQueue:
					throw new Exception("WerReportSubmit: Queuing was disabled.");

				case NativeMethods.WER_SUBMIT_RESULT.WerReportAsync:
					throw new Exception("WerReportSubmit: The report was asynchronous.");

				case NativeMethods.WER_SUBMIT_RESULT.WerReportCancelled:
					throw new Exception("WerReportSubmit: The report was canceled.");

				case NativeMethods.WER_SUBMIT_RESULT.WerReportDebug:
					throw new Exception("WerReportSubmit: The Debug button was clicked.");

				case NativeMethods.WER_SUBMIT_RESULT.WerReportFailed:
					throw new Exception("WerReportSubmit: The report submission failed.");

				case NativeMethods.WER_SUBMIT_RESULT.WerReportQueued:
					break;

				case NativeMethods.WER_SUBMIT_RESULT.WerReportUploaded:
					break;
			}
		}

		public void SetParam(int num, string name, string value)
		{
			// The value is recorded before the native call, so SortedList.Add throws for a
			// repeated name before WER is touched.
			Parameters.Add(name, value);
			int hr = NativeMethods.WerReportSetParameter(ReportHandle, num, name, value);

			if (hr != 0)
			{
				var err = new Win32Exception(hr);
				throw new Exception(string.Format("WerReportSetParameter: Failed for parameter {0}, Error: {1}", name, err.Message), err);
			}
		}
	}
}
