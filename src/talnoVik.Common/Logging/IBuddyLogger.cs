/*
 * Logging contract with a pair of methods for each severity from Fatal to Trace, one taking only a
 * message and one also taking an exception. Each ends with an optional callerMemberName that the
 * compiler fills with the calling member's name when it is omitted; passing a value explicitly
 * overrides it.
 */
using System;
using System.Runtime.CompilerServices;

namespace talnoVik.Common.Logging
{
	public interface IBuddyLogger
	{
		void Fatal(string message, [CallerMemberName]string callerMemberName = "");
		void Fatal(Exception ex, string message, [CallerMemberName] string callerMemberName = "");

		void Error(string message, [CallerMemberName] string callerMemberName = "");
		void Error(Exception ex, string message, [CallerMemberName] string callerMemberName = "");

		void Warn(string message, [CallerMemberName] string callerMemberName = "");
		void Warn(Exception ex, string message, [CallerMemberName] string callerMemberName = "");

		void Info(string message, [CallerMemberName] string callerMemberName = "");
		void Info(Exception ex, string message, [CallerMemberName] string callerMemberName = "");

		void Debug(string message, [CallerMemberName] string callerMemberName = "");
		void Debug(Exception ex, string message, [CallerMemberName] string callerMemberName = "");

		void Trace(string message, [CallerMemberName] string callerMemberName = "");
		void Trace(Exception ex, string message, [CallerMemberName] string callerMemberName = "");
	}
}
