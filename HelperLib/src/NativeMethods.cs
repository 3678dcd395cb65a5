/*
 * Platform invoke declarations for the Windows Error Reporting functions in wer.dll, with only the
 * enum members and the report structure that callers need. A report is created, given parameters
 * and files, submitted, and then released with WerReportCloseHandle. Each function returns its
 * HRESULT as an int.
 */
using System;
using System.Runtime.InteropServices;

namespace HelperLib
{
	/// <summary>
	/// Windows Error Reporting, as declared by wer.dll.
	/// </summary>
	public static class NativeMethods
	{
		public enum WER_REPORT_TYPE
		{
			WerReportNonCritical = 0
		}

		public enum WER_CONSENT
		{
			WerConsentApproved = 2
		}

		[Flags]
		public enum WER_SUBMIT_FLAGS : uint
		{
			WER_SUBMIT_QUEUE = 0x4,
			WER_SUBMIT_OUTOFPROCESS = 0x20,
			WER_SUBMIT_NO_CLOSE_UI = 0x40
		}

		public enum WER_SUBMIT_RESULT
		{
			WerReportQueued = 1,
			WerReportUploaded = 2,
			WerReportDebug = 3,
			WerReportFailed = 4,
			WerDisabled = 5,
			WerReportCancelled = 6,
			WerDisabledQueue = 7,
			WerReportAsync = 8,
			WerCustomAction = 9
		}

		public enum WER_FILE_TYPE
		{
			WerFileTypeOther = 5
		}

		[Flags]
		public enum WER_FILE_FLAGS : uint
		{
			NONE = 0,
			WER_FILE_DELETE_WHEN_DONE = 1
		}

		/// <summary>
		/// Sequential layout with Unicode strings matches the native structure. dwSize must hold
		/// Marshal.SizeOf of this type before the struct is copied to the unmanaged memory that
		/// WerReportCreate takes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct WER_REPORT_INFORMATION
		{
			public int dwSize;
			public IntPtr hProcess;
			/// <summary>
			/// ByValTStr embeds fixed buffers of 64, 128, 128, 260 and 512 wide characters, and
			/// longer strings are cut to fit.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
			public string wzConsentKey;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string wzFriendlyEventName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string wzApplicationName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string wzApplicationPath;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
			public string wzDescription;
			public IntPtr hwndParent;
		}

		/// <summary>
		/// phReportHandle receives the new report, which every later call takes until
		/// WerReportCloseHandle releases it.
		/// </summary>
		[DllImport("wer.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int WerReportCreate(string pwzEventType, WER_REPORT_TYPE repType, IntPtr pReportInformation, ref IntPtr phReportHandle);

		[DllImport("wer.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int WerReportSetParameter(IntPtr hReportHandle, int dwparamID, string pwzName, string pwzValue);

		[DllImport("wer.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int WerReportAddFile(IntPtr hReportHandle, string pwzPath, WER_FILE_TYPE repFileType, WER_FILE_FLAGS dwFileFlags);

		[DllImport("wer.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int WerReportSubmit(IntPtr hReportHandle, WER_CONSENT consent, WER_SUBMIT_FLAGS dwFlags, ref WER_SUBMIT_RESULT pSubmitResult);

		[DllImport("wer.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int WerReportCloseHandle(IntPtr hReportHandle);
	}
}
