/*
 * Answers questions about the current process's token and about Terminal Services sessions through
 * Win32 token and WTS calls. The token methods open the process token, read one information class
 * into a buffer from AllocHGlobal, and free every handle and buffer in a finally block.
 * GetFirstActiveUserSession picks the session treated as the active user's and caches it in a
 * static field. The name, domain, InsertSessionId and impersonation helpers all rely on that
 * cached value. ImpersonateActiveUser uses that session to obtain the logged-on user's token and
 * impersonate it for the length of a using block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

#pragma warning disable 618

namespace HelperLib
{
	public class UserSessionHelper
	{
		/// <summary>
		/// A value of -1 means not yet computed; the first successful lookup stores the result, and
		/// every later call reuses it.
		/// </summary>
		private static int _FirstActiveUserSession = -1;

		public class ImpersonateActiveUser : IDisposable
		{
			private WindowsImpersonationContext impersonationContext;

			public static bool IsSupported
			{
				get
				{
					return UserSessionHelper.IsRunAsSystem();
				}
			}

			/// <summary>
			/// Begin impersonating the active user.
			/// </summary>
			public ImpersonateActiveUser()
			{
				// Impersonation happens only when running as LocalSystem; otherwise the context
				// stays null and Dispose does nothing.
				if (IsSupported)
				{
					using (NativeMethods.SafeCloseHandle userToken = GetCurrentUserToken())
					{
						// The using block closes the duplicated token once the identity has been
						// built from it and impersonation has started.
						WindowsIdentity wi = new WindowsIdentity(userToken.DangerousGetHandle());

						impersonationContext = wi.Impersonate();

						if (impersonationContext == null)
						{
							throw new Exception(Strings.STR_IMPERSONATION_FAILED);
						}
					}
				}
			}

			/// <summary>
			/// Stop impersonating the user.
			/// </summary>
			public void Dispose()
			{
				RevertToSelf();
			}

			private void RevertToSelf()
			{
				if (impersonationContext != null)
				{
					// Undo restores the thread's own identity; it is skipped when impersonation
					// never began.
					impersonationContext.Undo();
				}
			}

			// Get token of the active session's user.
			private NativeMethods.SafeCloseHandle GetCurrentUserToken()
			{
				int active_id = UserSessionHelper.GetFirstActiveUserSession();

				if (active_id == -1)
				{
					// Doesn't work if not run as SYSTEM.
					return new NativeMethods.SafeCloseHandle(IntPtr.Zero, true);
				}

				// WTSQueryUserToken https://msdn.microsoft.com/en-us/library/windows/desktop/aa383840.aspx
				NativeMethods.SafeCloseHandle token;
				// WTSQueryUserToken returns the token of the user logged on to that session; it
				// fails unless the caller has the needed privilege, and the failure is raised as a
				// Win32Exception.
				if (!NativeMethods.WTSQueryUserToken(active_id, out token))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				NativeMethods.SECURITY_ATTRIBUTES tokenAttributes = new NativeMethods.SECURITY_ATTRIBUTES();

				NativeMethods.SafeCloseHandle tokenDuplicate;
				// The queried token is duplicated with full access as a primary token at
				// impersonation level, and that duplicate is what the caller receives and must
				// dispose.
				if (!NativeMethods.DuplicateTokenEx(token, TokenAccessLevels.AllAccess, tokenAttributes, TokenImpersonationLevel.Impersonation, NativeMethods.TokenType.TokenPrimary, out tokenDuplicate))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				// The queried token is closed right away because only the duplicate is returned.
				token.Close();

				return tokenDuplicate;
			}
		}

		/// <summary>
		/// Check if current user is in the administrators group. This is the logged in 
		/// user and not the (UAC security) elevated user.
		/// View Security UAC and Administrator Accounts at https://msdn.microsoft.com/en-us/library/windows/desktop/bb756929.aspx
		/// </summary>
		public static bool IsUserInAdminGroup()
		{
			bool fInAdminGroup = false;
			NativeMethods.SafeCloseHandle hToken = null;
			NativeMethods.SafeCloseHandle hTokenToCheck = null;
			IntPtr pElevationType = IntPtr.Zero;
			IntPtr pLinkedToken = IntPtr.Zero;
			int cbSize = 0;

			try
			{
				// Duplicate access is requested as well as Query because the non-UAC path below
				// duplicates this token.
				if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, TokenAccessLevels.Query | TokenAccessLevels.Duplicate, out hToken))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				// OSVersion Check
				if (System.Environment.OSVersion.Version.Major >= 6)
				{
					// Running on Vista or higher

					cbSize = 4; // sizeof(TOKEN_ELEVATION_TYPE) which is 4 bytes
					// Four bytes hold the TOKEN_ELEVATION_TYPE value that GetTokenInformation
					// writes.
					pElevationType = Marshal.AllocHGlobal(cbSize);

					if (pElevationType == IntPtr.Zero)
					{
						throw new Win32Exception(Marshal.GetLastWin32Error());
					}

					if (!NativeMethods.GetTokenInformation(hToken, NativeMethods.TokenInformationClass.TokenElevationType, pElevationType, cbSize, ref cbSize))
					{
						throw new Win32Exception(Marshal.GetLastWin32Error());
					}

					// With UAC, a limited token is filtered; the linked token holds the full group membership.

					NativeMethods.TokenElevationType tet = (NativeMethods.TokenElevationType)((uint)Marshal.ReadInt32(pElevationType));

					// A limited token is the filtered half of a split UAC token. For an
					// administrator running unelevated, the check is made on the linked full
					// token, so this returns true even though IsRunAsAdmin would return false.
					if (tet == NativeMethods.TokenElevationType.TokenElevationTypeLimited)
					{
						// The linked token comes back as a single handle, so the buffer is
						// pointer-sized, 4 or 8 bytes.
						cbSize = IntPtr.Size;
						pLinkedToken = Marshal.AllocHGlobal(cbSize);

						if (pLinkedToken == IntPtr.Zero)
						{
							throw new Win32Exception(Marshal.GetLastWin32Error());
						}

						if (!NativeMethods.GetTokenInformation(hToken, NativeMethods.TokenInformationClass.TokenLinkedToken, pLinkedToken, cbSize, ref cbSize))
						{
							throw new Win32Exception(Marshal.GetLastWin32Error());
						}

						IntPtr hLinkedToken = Marshal.ReadIntPtr(pLinkedToken);
						// The handle read from the buffer is wrapped as owned, so the finally
						// block closes it.
						hTokenToCheck = new NativeMethods.SafeCloseHandle(hLinkedToken, true);
					}
				}

				// On an older OS, or a token that is not limited, an identification-level copy of
				// the process token is checked instead.
				if (hTokenToCheck == null)
				{
					if (!NativeMethods.DuplicateToken(hToken, TokenImpersonationLevel.Identification, out hTokenToCheck))
					{
						throw new Win32Exception(Marshal.GetLastWin32Error());
					}
				}

				WindowsIdentity hTokenWindowsIdentity = new WindowsIdentity(hTokenToCheck.DangerousGetHandle());
				WindowsPrincipal windowsPrincipal = new WindowsPrincipal(hTokenWindowsIdentity);

				fInAdminGroup = windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
			}
			finally
			{
				// The finally block releases both tokens and both buffers on success and when any
				// step throws.
				if (hToken != null)
				{
					hToken.Close();
					hToken = null;
				}

				if (hTokenToCheck != null)
				{
					hTokenToCheck.Close();
					hTokenToCheck = null;
				}

				if (pElevationType != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pElevationType);
					pElevationType = IntPtr.Zero;
				}

				if (pLinkedToken != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pLinkedToken);
					pLinkedToken = IntPtr.Zero;
				}
			}

			return fInAdminGroup;
		}

		/// <summary>
		/// Check if the Current user is an administrator.
		/// Users may have sufficient rights if they are running under the local system account or as
		/// an administrator.
		/// </summary>
		public static bool IsRunAsAdmin()
		{
			WindowsIdentity currentWindowsIdentity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(currentWindowsIdentity);

			// Tests the current, possibly filtered, token, so an unelevated UAC administrator gets
			// false here.
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Check if the Current user is the System.
		/// Users may have sufficient rights if they are running under the local system account or as
		/// an administrator.
		/// </summary>
		public static bool IsRunAsSystem()
		{
			WindowsIdentity currentWindowsIdentity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(currentWindowsIdentity);

			// True only when the current identity is in the LocalSystem role.
			return principal.IsInRole(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
		}

		/// <summary>
		/// Verifies that the current process is an administrative process.
		/// Use this method to tell if a process is elevated by UAC.
		/// </summary>
		public static bool IsProcessElevated()
		{
			bool fIsElevated = false;

			NativeMethods.SafeCloseHandle hToken = null;
			int cbTokenIL = 0;
			IntPtr pTokenIL = IntPtr.Zero;

			try
			{
				if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, TokenAccessLevels.Query, out hToken))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				// The buffer is sized for a uint, the single DWORD that the TokenElevation class
				// returns.
				cbTokenIL = Marshal.SizeOf(typeof(uint));
				pTokenIL = Marshal.AllocHGlobal(cbTokenIL);

				if (pTokenIL == IntPtr.Zero)
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				if (!NativeMethods.GetTokenInformation(hToken, NativeMethods.TokenInformationClass.TokenElevation, pTokenIL, cbTokenIL, ref cbTokenIL))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				NativeMethods.TokenElevation elevation = (NativeMethods.TokenElevation)Marshal.PtrToStructure(pTokenIL, typeof(NativeMethods.TokenElevation));
				// Any nonzero TokenIsElevated value counts as elevated.
				fIsElevated = (elevation.TokenIsElevated != 0);
			}
			finally
			{
				if (hToken != null)
				{
					hToken.Close();
					hToken = null;
				}

				if (pTokenIL != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pTokenIL);
					pTokenIL = IntPtr.Zero;
					cbTokenIL = 0;
				}
			}

			return fIsElevated;
		}

		/// <summary>
		/// Return the Integrity Level of the current process. A system process would 
		/// return SECURITY_MANDATORY_SYSTEM_RID.
		/// </summary>
		public static int GetProcessIntegrityLevel()
		{
			int IL = -1;

			NativeMethods.SafeCloseHandle hToken = null;
			int cbTokenIL = 0;
			IntPtr pTokenIL = IntPtr.Zero;

			try
			{
				if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, TokenAccessLevels.Query, out hToken))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				// Get Token Integrity Level Size.
				if (!NativeMethods.GetTokenInformation(hToken, NativeMethods.TokenInformationClass.TokenIntegrityLevel, IntPtr.Zero, 0, ref cbTokenIL))
				{
					// The first call passes no buffer only to learn the needed size, so
					// ERROR_INSUFFICIENT_BUFFER is expected and any other error is thrown.
					int err = Marshal.GetLastWin32Error();
					if (err != NativeMethods.ERROR_INSUFFICIENT_BUFFER)
					{
						throw new Win32Exception(err);
					}
				}

				// Allocate space for the Token Integrity Level.
				pTokenIL = Marshal.AllocHGlobal(cbTokenIL);
				if (pTokenIL == IntPtr.Zero)
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				// Get Token Integrity Level.
				if (!NativeMethods.GetTokenInformation(hToken, NativeMethods.TokenInformationClass.TokenIntegrityLevel, pTokenIL, cbTokenIL, ref cbTokenIL))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				NativeMethods.TokenMandatoryLabel tokenIntegrityLevel = (NativeMethods.TokenMandatoryLabel)Marshal.PtrToStructure(pTokenIL, typeof(NativeMethods.TokenMandatoryLabel));

				// The integrity level is read from sub-authority index 0 of the label SID.
				IntPtr subAuthority = NativeMethods.GetSidSubAuthority(tokenIntegrityLevel.Label.Sid, 0);
				IL = Marshal.ReadInt32(subAuthority);
			}
			finally
			{
				if (hToken != null)
				{
					hToken.Close();
					hToken = null;
				}

				if (pTokenIL != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pTokenIL);
					pTokenIL = IntPtr.Zero;
					cbTokenIL = 0;
				}
			}

			return IL;
		}

		public static int GetFirstActiveUserSession()
		{
			if (_FirstActiveUserSession == -1)
			{
				// Set to 0 before the lookups, so if the current session is queried but is neither
				// active nor disconnected, 0 is cached.
				_FirstActiveUserSession = 0;
				IntPtr ptrConnectState = IntPtr.Zero;
				int sessionInfoSize;

				// A process outside session 0 uses its own session when its connect state can be
				// read; session 0 or a failed query takes the console path.
				if (Process.GetCurrentProcess().SessionId != 0 && NativeMethods.WTSQuerySessionInformation(NativeMethods.WTS_CURRENT_SERVER_HANDLE, NativeMethods.WTS_CURRENT_SESSION, NativeMethods.WTS_INFO_CLASS.WTSConnectState, out ptrConnectState, out sessionInfoSize))
				{
					NativeMethods.WTS_CONNECTSTATE_CLASS connectState = (NativeMethods.WTS_CONNECTSTATE_CLASS)Marshal.ReadInt32(ptrConnectState);

					if (connectState == NativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive ||
						connectState == NativeMethods.WTS_CONNECTSTATE_CLASS.WTSDisconnected)
					{
						// For example, a process in active or disconnected session 3 caches 3.
						_FirstActiveUserSession = Process.GetCurrentProcess().SessionId;
					}
				}
				else
				{
					// Falls back to the console session when the current session is session 0,
					// where services run, or cannot be queried.
					_FirstActiveUserSession = NativeMethods.WTSGetActiveConsoleSessionId();
					// No console session was found, so 0 is returned, but the cache stays at -1
					// and the next call repeats the lookup.
					if (_FirstActiveUserSession == -1)
					{
						// No users logged in.
						return 0;
					}
				}

				// The WTS buffer is freed only when the query gave one back.
				if (ptrConnectState != IntPtr.Zero)
				{
					NativeMethods.WTSFreeMemory(ptrConnectState);
				}
			}

			return _FirstActiveUserSession;
		}

		public static List<int> GetActiveUserSessions()
		{
			// The set removes duplicate ids; the list order comes from the set and follows no
			// defined ordering.
			HashSet<int> sessions = new HashSet<int>();
			// Only sessions whose state is WTSActive are included, so disconnected sessions are
			// left out.
			List<NativeMethods.WTS_SESSION_INFO> lstActiveSessions = UserSessionHelper.GetUserSessions(new NativeMethods.WTS_CONNECTSTATE_CLASS[] { NativeMethods.WTS_CONNECTSTATE_CLASS.WTSActive });

			foreach (NativeMethods.WTS_SESSION_INFO session in lstActiveSessions)
			{
				sessions.Add(session.SessionId);
			}

			return sessions.ToList();
		}

		public static string GetSessionUserName(int sessionId)
		{
			string strName = null;
			IntPtr ptrName = IntPtr.Zero;
			int sessionInfoSize;

			if (NativeMethods.WTSQuerySessionInformation(NativeMethods.WTS_CURRENT_SERVER_HANDLE, sessionId, NativeMethods.WTS_INFO_CLASS.WTSUserName, out ptrName, out sessionInfoSize))
			{
				strName = Marshal.PtrToStringUni(ptrName);
			}
			else if (sessionId == UserSessionHelper.GetFirstActiveUserSession())
			{
				// When the query fails, the process's own user name is used, but only for the
				// session GetFirstActiveUserSession picks; any other session gets null.
				strName = Environment.UserName;
			}

			if (ptrName != IntPtr.Zero)
			{
				NativeMethods.WTSFreeMemory(ptrName);
			}

			return strName;
		}

		public static string GetSessionDomainName(int sessionId)
		{
			string strDomain = null;
			IntPtr ptrDomain = IntPtr.Zero;
			int sessionInfoSize;

			if (NativeMethods.WTSQuerySessionInformation(NativeMethods.WTS_CURRENT_SERVER_HANDLE, sessionId, NativeMethods.WTS_INFO_CLASS.WTSDomainName, out ptrDomain, out sessionInfoSize))
			{
				strDomain = Marshal.PtrToStringUni(ptrDomain);
			}
			else if (sessionId == UserSessionHelper.GetFirstActiveUserSession())
			{
				// Same fallback as the user name: the process's own domain for the first active
				// session, and null otherwise.
				strDomain = Environment.UserDomainName;
			}

			if (ptrDomain != IntPtr.Zero)
			{
				NativeMethods.WTSFreeMemory(ptrDomain);
			}

			return strDomain;
		}

		public static string InsertSessionId(string fmtString)
		{
			// A string with "{0" but no "{1" is treated as a one-placeholder format; for session
			// 3, "Pipe{0}" becomes "Pipe3".
			if (fmtString.Contains("{0") && !fmtString.Contains("{1"))
			{
				// The string has a single placeholder; fill it with the session id.
				int sessionId = GetFirstActiveUserSession();
				return string.Format(fmtString, sessionId);
			}

			// Otherwise append the session id to the end of the string.
			return string.Format("{0}_{1}", fmtString, GetFirstActiveUserSession());
		}

		internal static List<NativeMethods.WTS_SESSION_INFO> GetUserSessions(params NativeMethods.WTS_CONNECTSTATE_CLASS[] connectionClasses)
		{
			IntPtr pSessionInfo = IntPtr.Zero;
			NativeMethods.WTS_SESSION_INFO[] arrSessionInfo = null;
			List<NativeMethods.WTS_SESSION_INFO> allSessions = new List<NativeMethods.WTS_SESSION_INFO>();
			int sessionCount = 0;

			// Enumerates sessions on the local server, passing 0 as the reserved argument and 1 as
			// the version.
			if (NativeMethods.WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref pSessionInfo, ref sessionCount))
			{
				arrSessionInfo = new NativeMethods.WTS_SESSION_INFO[sessionCount];

				for (int i = 0; i < sessionCount; i++)
				{
					// Entries are read by stepping through one contiguous array, so entry i starts
					// at the base address plus i times the structure size.
					arrSessionInfo[i] = (NativeMethods.WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(pSessionInfo.ToInt64() + Marshal.SizeOf(typeof(NativeMethods.WTS_SESSION_INFO)) * i), typeof(NativeMethods.WTS_SESSION_INFO));
				}
			}

			NativeMethods.WTSFreeMemory(pSessionInfo);

			// An enumeration that fails or finds no sessions returns an empty list, not null.
			if (arrSessionInfo == null || arrSessionInfo.Length == 0)
			{
				return allSessions;
			}

			// A null or empty filter returns every session; otherwise only sessions whose State is
			// in the filter are kept.
			if (connectionClasses == null || connectionClasses.Length == 0)
			{
				allSessions.AddRange(arrSessionInfo);
			}
			else
			{
				HashSet<NativeMethods.WTS_CONNECTSTATE_CLASS> states = new HashSet<NativeMethods.WTS_CONNECTSTATE_CLASS>(connectionClasses);

				foreach (NativeMethods.WTS_SESSION_INFO info in arrSessionInfo)
				{
					if (states.Contains(info.State))
						allSessions.Add(info);
				}
			}

			return allSessions;
		}
	}
}
