/*
 * Routes the program's logging through one static facade. The logging methods are one-line
 * forwards to a single shared Logger2 instance, and several names often reach the same target
 * method. The A overload that takes a folder and file name builds an NLog configuration with one
 * file target and stores the resulting logger in NLogger. LogGate is a separate rate limiter, and
 * GetText maps each LogCategory to a fixed message.
 */
using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace App.Telemetry
{
	/// <summary>
	/// The static logging facade. Every call goes through one default Logger2, which writes to
	/// NLogger (set by the file-log initialisation) and to its handlers.
	/// </summary>
	public static class Log
	{
		/// <summary>
		/// Declared from least to most severe, so the underlying values run from 0 for Trace to 6
		/// for Fatal.
		/// </summary>
		public enum Severity { Trace, Debug, Note, Info, Warn, Error, Fatal }
		public enum NoteKind { None, Bad, Normal, Standout, Alt }
		/// <summary>
		/// Each member maps to one fixed message in GetText, and the member names do not describe
		/// those messages: for example, Source gives "Null argument." and Mode gives "Not in race
		/// mode."
		/// </summary>
		public enum LogCategory
		{
			Plain, Detailed, Code, State, Source, Target, Result, Origin, Size, Reason, Count, Timing,
			Path, Key, Id, Value, Flag, Tag, Mode, NotApplicable, NotImplemented
		}
		public delegate void LogHandler(LogEntry entry);
		public class LogEntry
		{
			public string Module;
			public string Text;
			public Severity Level;
			public NoteKind Kind;
			public DateTime Time;
			public string Caller;
		}
		/// <summary>
		/// Lets at most Limit calls through in each period of Seconds.
		/// </summary>
		public class LogGate
		{
			public int Limit = 1;
			public double Seconds = 1;
			/// <summary>
			/// Starting at MinValue makes the first Allow call open a new period, unless Seconds is
			/// set larger than the time since year 1.
			/// </summary>
			private DateTime periodStart = DateTime.MinValue;
			private int count;
			/// <summary>
			/// Every call is counted, including refused ones, and Limit and Seconds are read on
			/// each call. With Limit 2 and Seconds 1, calls at 0.0 s, 0.3 s and 0.6 s give counts
			/// 1, 2 and 3, so only the third is refused. A call at 1.1 s is at least 1 s past the
			/// period start, so it resets the count and is allowed.
			/// </summary>
			public bool Allow()
			{
				DateTime now = DateTime.UtcNow;
				if ((now - periodStart).TotalSeconds >= Seconds) { periodStart = now; count = 0; }
				return ++count <= Limit;
			}
		}

		/// <summary>
		/// This stays null until the file-log method A runs, which then takes it from LogManager
		/// after setting the new configuration.
		/// </summary>
		public static NLog.Logger NLogger;
		public static bool HasProblems;
		public static bool UseUtc;
		public static bool ConsoleOutput;
		public static bool ShowModuleName = true;

		// Each facade method adds one frame between the caller and Logger2, hence depthOffset 1.
		private static readonly Logger2 logger = new Logger2(null, null, null, 1);

		/// <summary>
		/// The short form is the type name and message, e.g. "IOException: Disk full.". The
		/// detailed form is Exception.ToString, which adds the stack trace and inner exceptions. A
		/// null exception gives "(no exception)" instead of throwing.
		/// </summary>
		public static string ExceptionText(Exception exception, bool detailed)
		{
			if (exception == null) { return "(no exception)"; }
			return detailed ? exception.ToString() : exception.GetType().Name + ": " + exception.Message;
		}
		public static string GetExceptionMessage(Exception exception, bool detailed) { return ExceptionText(exception, detailed); }

		/// <summary>
		/// Every declared member has a case, so the default branch is reached only by a value cast
		/// from a number outside the enum; for example, (LogCategory)99 gives "99".
		/// </summary>
		public static string GetText(LogCategory category)
		{
			switch (category)
			{
				case LogCategory.Plain: return "Failed.";
				case LogCategory.Detailed: return "Invalid argument.";
				case LogCategory.Code: return "Unexpected.";
				case LogCategory.State: return "Invalid state.";
				case LogCategory.Source: return "Null argument.";
				case LogCategory.Target: return "Null value.";
				case LogCategory.Result: return "Bad result.";
				case LogCategory.Origin: return "Not connected.";
				case LogCategory.Size: return "Bad size.";
				case LogCategory.Reason: return "No data.";
				case LogCategory.Count: return "Bad count.";
				case LogCategory.Timing: return "Timed out.";
				case LogCategory.Path: return "Bad path.";
				case LogCategory.Key: return "Not permitted.";
				case LogCategory.Id: return "Bad id.";
				case LogCategory.Value: return "Bad value.";
				case LogCategory.Flag: return "Not supported.";
				case LogCategory.Tag: return "Not ready.";
				case LogCategory.Mode: return "Not in race mode.";
				case LogCategory.NotApplicable: return "Not applicable.";
				case LogCategory.NotImplemented: return "Not implemented.";
				default: return category.ToString();
			}
		}

		/// <summary>
		/// Sends the log to the file fileName in folder from now on. A new file replaces the old
		/// one when overwrite is set.
		/// </summary>
		public static void A(string folder, string fileName, bool overwrite, bool consoleOutput, string layout, bool showModuleName)
		{
			ConsoleOutput = consoleOutput;
			ShowModuleName = showModuleName;
			if (consoleOutput) { logger.AttachConsoleWriter(); }
			// A null or empty folder leaves fileName as the whole path, so a relative name
			// resolves against the process's current directory.
			string path = StringHelper.IsNullOrEmpty(folder) ? fileName : Path.Combine(folder, fileName);
			try
			{
				// A failed delete is only written to standard error. The method goes on, and the
				// old file stays in place for the new target.
				if (overwrite && File.Exists(path)) { File.Delete(path); }
			}
			catch (Exception ex) { Console.Error.WriteLine(ExceptionText(ex, false)); }
			// A fresh configuration replaces whatever NLog configuration was active, so calling A
			// again drops the previous file target rather than adding a second one.
			var config = new LoggingConfiguration();
			// With KeepFileOpen false, NLog opens and closes the file for each write. The default
			// layout reads ModuleName and Caller from NLog's mapped diagnostics context, so those
			// columns stay empty unless something sets those items.
			var target = new FileTarget("file")
			{
				FileName = path,
				Layout = layout ?? "${longdate} [${level:uppercase=true}] ${mdc:item=ModuleName} ${mdc:item=Caller} > ${message}",
				KeepFileOpen = false,
			};
			config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, target);
			LogManager.Configuration = config;
			NLogger = LogManager.GetLogger("Log");
		}

		/// <summary>
		/// The methods below are aliases: several names forward to the same target method, so
		/// changing one behaviour means checking every name that reaches it.
		/// </summary>
		public static void Error(string text) { logger.Error(text); }
		public static void Error(Exception exception, string module = null) { logger.ErrorModuleException(module, exception); }
		public static void Exception(Exception exception, string module = null) { logger.ErrorModuleException(module, exception); }
		public static void Report(Exception exception) { logger.ErrorException(exception); }
		public static void A(Exception exception, string module = null) { logger.ErrorModuleException(module, exception); }
		public static void LogException(Exception exception, string module = null) { logger.ErrorModuleException(module, exception); }
		/// <summary>
		/// Unlike the exception overloads above, this passes only the short exception text, at
		/// warning level, so the exception object itself never reaches the logger.
		/// </summary>
		public static void Warning(Exception exception, string module = null) { logger.WarnModule(module, ExceptionText(exception, false)); }
		public static void Warn(string text) { logger.Warn(text); }
		public static void Warning(string text) { logger.Warn(text); }
		public static void LogWarning(string text) { logger.Warn(text); }
		public static void LogError(string text) { logger.Error(text); }
		public static void Info(string text) { logger.Info(text); }
		public static void LogInfo(string text) { logger.Info(text); }
		public static void Debug(string text) { logger.Debug(text); }
		public static void Trace(string text = null) { logger.Trace(text); }
		public static void Notice(string text) { logger.Normal(text); }
		public static void LogMessage(string text) { logger.Normal(text); }
		/// <summary>
		/// Print and Write use the variant without a caller. ErrorLog.LogSource.Stop uses Print for
		/// its non-verbose timing lines.
		/// </summary>
		public static void Print(string text) { logger.InfoNoCaller(text); }
		public static void Write(string text) { logger.InfoNoCaller(text); }
		public static void Write(LogCategory category) { logger.WarnFormatted(category); }

		public static void h(string text) { logger.Bad(text); }
		public static void B(string text) { logger.Normal(text); }
		public static void b(string text) { logger.Debug(text); }
		public static void I(string text) { logger.Warn(text); }
		public static void D(string text) { logger.Info(text); }
		public static void f(string text) { logger.Info(text); }
		public static void g(string text) { logger.Warn(text); }
		public static void G(string text) { logger.Standout(text); }
		public static void H(string text) { logger.Standout(text); }
		/// <summary>
		/// The throttled variants pass next by reference, so the called method can update the
		/// caller's own variable. Each call site needs its own field to be throttled separately.
		/// </summary>
		public static void a(ref DateTime? next, double seconds, string text) { logger.BadThrottled(ref next, seconds, text); }
		public static void b(ref DateTime? next, double seconds, string text) { logger.DebugThrottled(ref next, seconds, text); }
		public static void B(ref DateTime? next, double seconds, string text) { logger.InfoThrottled(ref next, seconds, text); }

		public static void K(string module = null) { logger.WarnDetailed(module); }
		public static void InvalidArgument(string module = null) { logger.WarnDetailed(module); }
		public static void LogInvalidArgument(string module = null) { logger.WarnDetailed(module); }
		public static void NullArgument(string module = null) { logger.WarnWithSource(module); }
		public static void LogNullArgument(string module = null) { logger.WarnWithSource(module); }
		public static void R(string module = null) { logger.WarnWithTarget(module); }
		public static void LogNullValue(string module = null) { logger.WarnWithTarget(module); }
		public static void n(string module = null) { logger.WarnWithReason(module); }
		public static void LogNoData(string module = null) { logger.WarnWithReason(module); }
		public static void J(string module = null) { logger.WarnWithState(module); }
		public static void LogInvalidState(string module = null) { logger.WarnWithState(module); }
		public static void InvalidOperation(string module = null) { logger.WarnWithState(module); }
		public static void Unexpected(string module = null) { logger.WarnWithCode(module); }
		public static void Critical(string module = null) { logger.WarnPlain(module); }
		public static void LogNotConnected(string module = null) { logger.WarnWithOrigin(module); }
		public static void NotSupported(string module = null) { logger.WarnWithFlag(module); }
		public static void LogNotSupported(string module = null) { logger.WarnWithFlag(module); }
		public static void Here(string module = null) { logger.TraceModule(module); }
		public static void LogDebug(string module = null) { logger.TraceModule(module); }
		public static void LogTrace(string module = null) { logger.TraceModule(module); }
		/// <summary>
		/// These send a fixed category through the no-caller variant; M and P send the same Value
		/// category.
		/// </summary>
		public static void k() { logger.WarnFormattedNoCaller(LogCategory.Tag); }
		public static void M() { logger.WarnFormattedNoCaller(LogCategory.Value); }
		public static void N() { logger.WarnFormattedNoCaller(LogCategory.Key); }
		public static void P() { logger.WarnFormattedNoCaller(LogCategory.Value); }
		public static void Q() { logger.WarnFormattedNoCaller(LogCategory.Mode); }
	}
}
