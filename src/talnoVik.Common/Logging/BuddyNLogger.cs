/*
 * Adapts the IBuddyLogger contract onto an NLog Logger looked up by name. Each severity method, in
 * a plain and an exception-carrying overload, forwards to the matching NLog call after
 * GetFormattedMessage prefixes the logger name and the calling member. The compiler fills in the
 * calling member through CallerMemberName, so callers pass only the message.
 */
using System;
using System.Runtime.CompilerServices;
using NLog;

namespace talnoVik.Common.Logging
{
	public class BuddyNLogger : IBuddyLogger
	{
		private readonly Logger _logger;
		private readonly string _loggerName;

		/// <summary>
		/// The same name picks the NLog logger and also becomes the prefix on every message this
		/// instance writes.
		/// </summary>
		public BuddyNLogger(string loggerName)
		{
			_logger = LogManager.GetLogger(loggerName);
			_loggerName = loggerName;
		}

		public void Fatal(string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Fatal(GetFormattedMessage(message, callerMemberName));
		}

		public void Fatal(Exception ex, string message, [CallerMemberName] string callerMemberName = "")
		{
			// The exception is passed to NLog as its own argument rather than folded into the
			// text, so NLog receives it separately from the formatted message.
			_logger.Fatal(ex, GetFormattedMessage(message, callerMemberName));
		}

		public void Error(string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Error(GetFormattedMessage(message, callerMemberName));
		}

		public void Error(Exception ex, string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Error(ex, GetFormattedMessage(message, callerMemberName));
		}

		public void Warn(string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Warn(GetFormattedMessage(message, callerMemberName));
		}

		public void Warn(Exception ex, string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Warn(ex, GetFormattedMessage(message, callerMemberName));
		}

		public void Info(string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Info(GetFormattedMessage(message, callerMemberName));
		}

		public void Info(Exception ex, string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Info(ex, GetFormattedMessage(message, callerMemberName));
		}

		public void Debug(string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Debug(GetFormattedMessage(message, callerMemberName));
		}

		public void Debug(Exception ex, string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Debug(ex, GetFormattedMessage(message, callerMemberName));
		}

		public void Trace(string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Trace(GetFormattedMessage(message, callerMemberName));
		}

		public void Trace(Exception ex, string message, [CallerMemberName] string callerMemberName = "")
		{
			_logger.Trace(ex, GetFormattedMessage(message, callerMemberName));
		}

		private string GetFormattedMessage(string message, string callerMemberName)
		{
			// Example: logger name App.Worker, called from Run with message Started, gives
			// App.Worker.Run | Started.
			return $"{_loggerName}.{callerMemberName} | {message}";
		}
	}
}
