/*
 * Routes log calls to NLog and to any registered in-process handlers, tagging each entry with a
 * module name and the calling method found by walking the stack. The many public wrappers only
 * pick a severity, a note kind, an optional module and whether to look up the caller, then funnel
 * into Write. Write fills NLog's diagnostic context and calls WriteToNLog, then hands a LogEntry
 * to the handler chain, where the optional console handler renders it with Format. Throttled
 * variants keep their timing state in a DateTime? that the caller owns and passes by ref. Caller
 * lookup depends on a fixed frame distance, so each public method calls GetCaller itself or passes
 * down a caller it already computed.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.Runtime.CompilerServices;

namespace App.Telemetry
{
    /// <summary>
    /// One instance per module or component: it holds the handler chain, the default module name
    /// and the caller-lookup settings, and reads global switches such as UseUtc, ShowModuleName and
    /// NLogger from Log.
    /// </summary>
    public class Logger2
    {
        /// <summary>
        /// Multicast chain of external receivers, null when none are registered; it is only
        /// replaced as a whole by the compare-exchange loops below, never mutated in place.
        /// </summary>
        private Log.LogHandler handlers = null;
        /// <summary>
        /// Default module label, used whenever a call passes no module of its own.
        /// </summary>
        private string name = null;
        /// <summary>
        /// Lock-free add: it combines the handler into the chain it last read and publishes the
        /// result only if the field still holds that chain. If another thread changed it in
        /// between, CompareExchange returns the newer chain and the loop retries from there. Adding
        /// the same handler twice makes it run twice per entry.
        /// </summary>
        public void AddHandler(Log.LogHandler handler)     { Log.LogHandler current = handlers; Log.LogHandler expected; do { expected = current; Log.LogHandler combined = (Log.LogHandler)Delegate.Combine(expected, handler); current = System.Threading.Interlocked.CompareExchange<Log.LogHandler>(ref handlers, combined, expected); } while ((object)current != (object)expected); }
        /// <summary>
        /// Same retry loop as AddHandler. Delegate.Remove drops the last matching occurrence,
        /// leaves the chain unchanged if the handler is absent, and yields null once the final
        /// handler is removed.
        /// </summary>
        public void RemoveHandler(Log.LogHandler handler) { Log.LogHandler current = handlers; Log.LogHandler expected; do { expected = current; Log.LogHandler reduced = (Log.LogHandler)Delegate.Remove(expected, handler); current = System.Threading.Interlocked.CompareExchange<Log.LogHandler>(ref handlers, reduced, expected); } while ((object)current != (object)expected); }

        /// <summary>
        /// Number of frames GetCaller skips. The base of 2 covers GetCaller itself and the public
        /// method that called it, so the frame reached is the code that called the logger.
        /// </summary>
        private sbyte stackDepth = 0;
        /// <summary>
        /// Text stripped from the front of caller strings by TrimCaller; null disables trimming.
        /// </summary>
        private string callerPrefix = null;
        /// <summary>
        /// Guards AttachConsoleWriter so the console handler is added only once.
        /// </summary>
        private bool consoleAttached = false;

        /// <summary>
        /// depthOffset lets a type that wraps this logger add its own frames to the skip count. For
        /// example, an offset of 1 gives a stackDepth of 3, one frame further out than the default.
        /// </summary>
        public Logger2(string moduleName, Initializer initializer, string prefix = null, sbyte depthOffset = 0, bool attachConsole = false)
        {
            // The sum is cast back to sbyte, so offsets are expected to stay small.
            SetName(moduleName); stackDepth = (sbyte)(2 + depthOffset); callerPrefix = prefix;
            // The console writer is attached when the caller asks for it or when the global
            // Log.ConsoleOutput switch is on.
            if (attachConsole || Log.ConsoleOutput)
            {
                AttachConsoleWriter();
            }
            // The initializer runs last, after the name, depth, prefix and console handler are
            // already set, so it sees a fully configured logger.
            if (initializer != null) { initializer(this); }
        }


        /// <summary>
        /// Idempotent: repeated calls add the console handler once.
        /// </summary>
        public void AttachConsoleWriter()
        {
            if (consoleAttached)
            {
                return;
            }
            // The console handler goes through the same chain as external handlers, so it only
            // fires from Write's handler branch.
            AddHandler(new Log.LogHandler(WriteToConsole));
            consoleAttached = true;
        }


        /// <summary>
        /// Callback the constructor invokes with the new logger as its final step, for example to
        /// add handlers.
        /// </summary>
        public delegate void Initializer(Logger2 logger);
        /// <summary>
        /// A null moduleName clears the default name. Format then prints no module bracket unless
        /// the call supplies one, and ToString returns plain "Log".
        /// </summary>
        public void SetName(string moduleName)
        {
            if (moduleName != null) { name = moduleName; }
            else { name = null; }
        }






        /// <summary>
        /// Console handler. It formats the entry with Format, passing no exception, because Write
        /// has already folded any exception into entry.Text.
        /// </summary>
        [DebuggerStepThrough]
        private void WriteToConsole(Log.LogEntry entry)
        {
            // Errors are swallowed so a console failure neither escapes into Write nor stops later
            // handlers in the chain. Format stamps its own current time, not entry.Time.
            try
            {
                Console.WriteLine(Format(entry.Module, entry.Caller, entry.Level, entry.Kind, entry.Text, null));
            } catch { }
        }




        /// <summary>
        /// Central sink that every public method ends in. module overrides the default name for
        /// this entry only, and caller is the already-resolved method label or null.
        /// </summary>
        [DebuggerStepThrough]
        public void Write(Log.Severity level, Log.NoteKind kind, string module, string text, Exception exception, string caller)
        {
            // HasProblems is latched to true by the first Warn or Error and never reset here.
            // Fatal and Bad notes do not set it.
            if (!Log.HasProblems && (level == Log.Severity.Warn || level == Log.Severity.Error)) { Log.HasProblems = true; }

            // The whole body is wrapped so logging never throws back into the code being logged. A
            // throwing handler also stops the handlers after it in the chain.
            try
            {
                // NLog
                if (Log.NLogger != null)
                {
                    // The module and trimmed caller are put into NLog's mapped context before the
                    // NLog call, so layouts that reference ModuleName and Caller see this entry's
                    // values.
                    if (module != null) { NLog.MappedDiagnosticsContext.Set("ModuleName", module); }
                    else { NLog.MappedDiagnosticsContext.Set("ModuleName", name); }
                    NLog.MappedDiagnosticsContext.Set("Caller", TrimCaller(caller));

                    // NLog gets the original text and the exception separately; the handler path
                    // below replaces the text instead.
                    WriteToNLog(level, kind, text, exception);
                }

                // External output
                if (handlers != null)
                {
                    // When an exception is present, handlers get Log.ExceptionText in place of the
                    // text, so any text passed together with the exception does not reach them.
                    if (exception != null) { text = Log.ExceptionText(exception, true); }
                    // The chain is read into a local once, so a concurrent RemoveHandler that
                    // nulls the field after the null check cannot cause a null invocation.
                    Log.LogHandler currentHandlers = handlers;
                    // The entry's timestamp follows Log.UseUtc, while IsDue below always uses UTC.
                    if (currentHandlers != null) { currentHandlers(new Log.LogEntry() {
                        Module = module ?? name,
                        Text = text,
                        Level = level,
                        Kind = kind,
                        Time = Log.UseUtc ? DateTime.UtcNow : DateTime.Now,
                        Caller = TrimCaller(caller)
                    }); } 
                }
            }
            catch { }
        }




        /// <summary>
        /// Strips callerPrefix only when the caller is strictly longer and starts with it. With
        /// prefix "App." the caller "App.Net::Send" becomes "Net::Send", while a caller equal to
        /// "App." or not starting with it is returned as is, so the result is never emptied.
        /// </summary>
        [DebuggerStepThrough]
        private string TrimCaller(string caller) { if (caller == null || callerPrefix == null || caller.Length <= callerPrefix.Length) { return caller; } if (!caller.StartsWith(callerPrefix)) { return caller; } return caller.Substring(callerPrefix.Length); }





        /// <summary>
        /// Maps this logger's severities onto NLog levels. The exception is used only for Error,
        /// and a severity missing from the switch writes nothing.
        /// </summary>
        private void WriteToNLog(Log.Severity level, Log.NoteKind kind, string text, Exception exception)
        {
            // Rechecked here because NLogger is a shared static that may become null after Write's
            // check.
            if (Log.NLogger == null) { return; }

            switch (level)
            {
                // Each case passes the text as the NLog message; a null text is logged as NLog
                // renders null.
                case Log.Severity.Trace:
                    Log.NLogger.Trace(text);
                    break;
                case Log.Severity.Debug:
                    Log.NLogger.Debug(text);
                    break;
                // Note has no NLog level of its own: Bad notes go out as Warn and every other kind
                // as Info.
                case Log.Severity.Note:
                    if (kind == Log.NoteKind.Bad) { Log.NLogger.Warn(text); }
                    else { Log.NLogger.Info(text); }
                    break;
                // Info maps straight onto NLog Info, with no note kind involved.
                case Log.Severity.Info:
                    Log.NLogger.Info(text);
                    break;
                // Warn maps straight onto NLog Warn; any exception passed with it is not used on
                // this path.
                case Log.Severity.Warn:
                    Log.NLogger.Warn(text);
                    break;
                // With both text and exception the message reads "[ text ] : " followed by the
                // exception's string form. An exception alone is passed to NLog directly, and when
                // both are null nothing is written.
                case Log.Severity.Error:
                    if (exception != null) { if (text != null) { Log.NLogger.Error("[ " + text + " ]" + " : " + exception); } else { Log.NLogger.Error(exception); } }
                    else { if (text != null) { Log.NLogger.Error(text); } }
                    break;
                // Fatal sends only the text; FatalExit and the Assert methods reach this case.
                case Log.Severity.Fatal:
                    Log.NLogger.Fatal(text);
                    break;
            }
        }













        /// <summary>
        /// Builds one console line: timestamp, a fixed-width level tag, an optional "[module] ", an
        /// optional caller and a space, then "&gt; " and the message. Example: timestamp + "[Info]
        /// [Net] Conn::Open &gt; ready". The exception parameter is used only when a caller
        /// supplies one; WriteToConsole passes null.
        /// </summary>
        private string Format(string module, string caller, Log.Severity level, Log.NoteKind kind, string text, Exception exception)
        {
            // 255 is only the starting capacity; longer lines still grow the builder.
            StringBuilder builder = new StringBuilder(255);

            DateTime now;
            // Both branches differ only in UTC versus local time; ToLogString takes the value by
            // ref.
            if (Log.UseUtc) { now = DateTime.UtcNow; builder.Append(TimeFormat.ToLogString(ref now)); }
            else { now = DateTime.Now; builder.Append(TimeFormat.ToLogString(ref now)); }

            // Every tag, brackets included, is padded to 13 characters, so the module and message
            // columns line up across levels.
            switch (level)
            {
                case Log.Severity.Trace:
                    builder.Append("[Trace]      ");
                    break;
                case Log.Severity.Debug:
                    builder.Append("[Debug]      ");
                    break;
                // Note lines show their kind instead of the severity; an undefined kind falls to
                // "[N_Unknown]".
                case Log.Severity.Note:
                    switch (kind)
                    {
                        case Log.NoteKind.None:
                            builder.Append("[Note]       ");
                            break;
                        case Log.NoteKind.Bad:
                            builder.Append("[N_Bad]      ");
                            break;
                        case Log.NoteKind.Normal:
                            builder.Append("[N_Normal]   ");
                            break;
                        case Log.NoteKind.Standout:
                            builder.Append("[N_Standout] ");
                            break;
                        case Log.NoteKind.Alt:
                            builder.Append("[N_Alt]      ");
                            break;
                        // Catches NoteKind values that have no tag of their own.
                        default:
                            builder.Append("[N_Unknown]  ");
                            break;
                    }
                    break;
                case Log.Severity.Info:
                    builder.Append("[Info]       ");
                    break;
                case Log.Severity.Warn:
                    builder.Append("[Warn]       ");
                    break;
                case Log.Severity.Error:
                    builder.Append("[Error]      ");
                    break;
                case Log.Severity.Fatal:
                    builder.Append("[Fatal]      ");
                    break;
                // Catches Severity values that have no tag of their own.
                default:
                    builder.Append("[???]        ");
                    break;
            }

            // The module bracket is printed only under the global ShowModuleName switch; the
            // per-call module wins over the default name, and nothing is printed if both are null.
            if (Log.ShowModuleName)
            {
                // The per-call module comes first, so Write's module argument overrides the
                // default name on console lines as it does in the LogEntry.
                if (module != null)
                {
                    builder.Append("["); builder.Append(module.ToString()); builder.Append("] ");
                }
                else if (name != null)
                {
                    builder.Append("["); builder.Append(name.ToString()); builder.Append("] ");
                }
            }

            // Text
            if (caller != null) { builder.Append(caller); builder.Append(" "); }

            // Details
            builder.Append("> ");
            // With both present the text is wrapped as "( text ) " before the exception; with
            // neither, the line ends at "> ".
            if (exception != null && text != null)
            {
                builder.Append("( "); builder.Append(text); builder.Append(" ) "); builder.Append(exception.ToString());
            }
            else if (exception != null) { builder.Append(exception.ToString()); }
            else if (text != null) { builder.Append(text); }

            // No newline is appended; Console.WriteLine in WriteToConsole supplies it.
            return builder.ToString();
        }



        /// <summary>
        /// With no text, the caller label doubles as the message, so a bare Trace() logs which
        /// method was reached.
        /// </summary>
        [DebuggerStepThrough]
        public void Trace(string text = null) { if (text == null) { text = GetCaller(false); Write(Log.Severity.Trace, Log.NoteKind.None, null, text, null, text); } else { Write(Log.Severity.Trace, Log.NoteKind.None, null, text, null, GetCaller(false)); } }

        /// <summary>
        /// Same as Trace, but the entry is labelled with the given module instead of the logger's
        /// name.
        /// </summary>
        [DebuggerStepThrough]
        public void TraceModule(string module, string text = null) { if (text == null) { text = GetCaller(false); Write(Log.Severity.Trace, Log.NoteKind.None, module, text, null, text); } else { Write(Log.Severity.Trace, Log.NoteKind.None, module, text, null, GetCaller(false)); } }


        /// <summary>
        /// No stack walk, so the entry's caller is null.
        /// </summary>
        [DebuggerStepThrough]
        public void TraceNoCaller(string text) { Write(Log.Severity.Trace, Log.NoteKind.None, null, text, null, null); }

        /// <summary>
        /// Looks up the caller once and logs "&lt;caller&gt; - Start", pairing with TraceEnd to
        /// bracket a method.
        /// </summary>
        [DebuggerStepThrough]
        public void TraceStart() { string caller = GetCaller(false); Write(Log.Severity.Trace, Log.NoteKind.None, null, caller + " - Start", null, caller); }

        /// <summary>
        /// The closing counterpart of TraceStart, logging "&lt;caller&gt; - End".
        /// </summary>
        [DebuggerStepThrough]
        public void TraceEnd() { string caller = GetCaller(false); Write(Log.Severity.Trace, Log.NoteKind.None, null, caller + " - End", null, caller); }




        /// <summary>
        /// Debug calls use the short caller form "Type::Method" from GetCaller(false).
        /// </summary>
        [DebuggerStepThrough]
        public void Debug(string text) { Write(Log.Severity.Debug, Log.NoteKind.None, null, text, null, GetCaller(false)); }

        /// <summary>
        /// Skips the stack walk, so the entry carries no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void DebugNoCaller(string text) { Write(Log.Severity.Debug, Log.NoteKind.None, null, text, null, null); }


        /// <summary>
        /// Only the module label is added; no caller is looked up.
        /// </summary>
        [DebuggerStepThrough]
        public void DebugModuleNoCaller(string module, string text) { Write(Log.Severity.Debug, Log.NoteKind.None, module, text, null, null); }

        /// <summary>
        /// The entry gets both the given module and the short caller label.
        /// </summary>
        [DebuggerStepThrough]
        public void DebugModule(string module, string text) { Write(Log.Severity.Debug, Log.NoteKind.None, module, text, null, GetCaller(false)); }




        /// <summary>
        /// Writes the same wrapped Standout note several times so it catches the eye in a busy log.
        /// </summary>
        [DebuggerStepThrough]
        public void RepeatStandout(int repeat, string text)
        {
            // The caller is resolved once, before the loop, so every copy carries the same label
            // and the stack is walked only once.
            string caller = GetCaller(false);
            int count = 1;
            // A positive repeat gives five lines per unit, so repeat 2 writes 10 lines; zero or a
            // negative value writes exactly one.
            if (repeat > 0) { count = repeat * 5; }
            for (int index = 0; index < count; index++) { Write(Log.Severity.Note, Log.NoteKind.Standout, null, "Dbg> *** " + text + " ***", null, caller); }
        }

        /// <summary>
        /// Same repeat rule as RepeatStandout, but the lines carry no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void RepeatStandoutNoCaller(int repeat, string text)
        {
            int count = 1;
            if (repeat > 0) { count = repeat * 5; }
            for (int index = 0; index < count; index++) { Write(Log.Severity.Note, Log.NoteKind.Standout, null, "Dbg> *** " + text + " ***", null, null); }
        }


        /// <summary>
        /// Writes only when IsDue allows it and returns whether it did. The caller keeps one
        /// DateTime? per call site, starting at null, so the first call always logs.
        /// </summary>
        [DebuggerStepThrough]
        public bool DebugThrottled(ref DateTime? next, double seconds, string text)
        {
            if (!IsDue(ref next, seconds)) { return false; } Write(Log.Severity.Debug, Log.NoteKind.None, null, text, null, GetCaller(false)); return true;
        }

        /// <summary>
        /// Throttled like DebugThrottled, but the entry carries no caller.
        /// </summary>
        [DebuggerStepThrough]
        public bool DebugThrottledNoCaller(ref DateTime? next, double seconds, string text)
        {
            if (!IsDue(ref next, seconds)) { return false; } DebugNoCaller(text); return true;
        }


        /// <summary>
        /// Throttled like DebugThrottled, with the given module and no caller.
        /// </summary>
        [DebuggerStepThrough]
        public bool DebugThrottledModule(ref DateTime? next, double seconds, string module, string text)
        {
            if (!IsDue(ref next, seconds)) { return false; } DebugModuleNoCaller(module, text); return true;
        }




        /// <summary>
        /// Lets the caller choose the note kind; the entry carries the short caller label.
        /// </summary>
        [DebuggerStepThrough]
        public void NoteWithLevel(Log.NoteKind kind, string text) { Write(Log.Severity.Note, kind, null, text, null, GetCaller(false)); }

        /// <summary>
        /// A Normal note, which NLog receives at Info level.
        /// </summary>
        [DebuggerStepThrough]
        public void Normal(string text) { Write(Log.Severity.Note, Log.NoteKind.Normal, null, text, null, GetCaller(false)); }

        /// <summary>
        /// A Normal note with no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void NormalNoCaller(string text) { Write(Log.Severity.Note, Log.NoteKind.Normal, null, text, null, null); }

        /// <summary>
        /// A Normal note with the given module and no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void NormalModuleNoCaller(string module, string text) { Write(Log.Severity.Note, Log.NoteKind.Normal, module, text, null, null); }


        /// <summary>
        /// Bad notes reach NLog as Warn but, being Note severity, do not set HasProblems.
        /// </summary>
        [DebuggerStepThrough]
        public void Bad(string text) { Write(Log.Severity.Note, Log.NoteKind.Bad, null, text, null, GetCaller(false)); }

        /// <summary>
        /// A Bad note with the given module and the short caller label.
        /// </summary>
        [DebuggerStepThrough]
        public void BadModule(string module, string text) { Write(Log.Severity.Note, Log.NoteKind.Bad, module, text, null, GetCaller(false)); }

        /// <summary>
        /// A Bad note with no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void BadNoCaller(string text) { Write(Log.Severity.Note, Log.NoteKind.Bad, null, text, null, null); }

        /// <summary>
        /// A Bad note with the given module and no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void BadModuleNoCaller(string module, string text) { Write(Log.Severity.Note, Log.NoteKind.Bad, module, text, null, null); }


        /// <summary>
        /// A Standout note, which NLog receives at Info level.
        /// </summary>
        [DebuggerStepThrough]
        public void Standout(string text) { Write(Log.Severity.Note, Log.NoteKind.Standout, null, text, null, GetCaller(false)); }

        /// <summary>
        /// A Standout note with the given module and the short caller label.
        /// </summary>
        [DebuggerStepThrough]
        public void StandoutModule(string module, string text) { Write(Log.Severity.Note, Log.NoteKind.Standout, module, text, null, GetCaller(false)); }

        /// <summary>
        /// A Standout note with no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void StandoutNoCaller(string text) { Write(Log.Severity.Note, Log.NoteKind.Standout, null, text, null, null); }

        /// <summary>
        /// A Standout note with the given module and no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void StandoutModuleNoCaller(string module, string text) { Write(Log.Severity.Note, Log.NoteKind.Standout, module, text, null, null); }


        /// <summary>
        /// Writes an Alt note with no caller looked up.
        /// </summary>
        [DebuggerStepThrough]
        public void Alt(string text) { Write(Log.Severity.Note, Log.NoteKind.Alt, null, text, null, null); }




        /// <summary>
        /// These three log a Bad note whose text comes from Log.GetText for a fixed category.
        /// </summary>
        [DebuggerStepThrough]
        public void BadReason() { Write(Log.Severity.Note, Log.NoteKind.Bad, null, Log.GetText(Log.LogCategory.Plain), null, GetCaller(false)); }

        [DebuggerStepThrough]
        public void BadReasonAlt() { Write(Log.Severity.Note, Log.NoteKind.Bad, null, Log.GetText(Log.LogCategory.Path), null, GetCaller(false)); }

        [DebuggerStepThrough]
        public void BadReasonThird() { Write(Log.Severity.Note, Log.NoteKind.Bad, null, Log.GetText(Log.LogCategory.Tag), null, GetCaller(false)); }




        /// <summary>
        /// flags plays no part in the body. A non-empty caller is used as given, otherwise the
        /// stack is walked from here.
        /// </summary>
        [DebuggerStepThrough]
        public bool NoteThrottled(ref DateTime? next, double seconds, Log.NoteKind kind, string text, byte flags = 0, string caller = null)
        {
            // The entry is written only when IsDue allows it; the method returns whether it was.
            if (!IsDue(ref next, seconds)) { return false; } Write(Log.Severity.Note, kind, null, text, null, GetCaller(false, caller)); return true;
        }


        /// <summary>
        /// Resolves its own caller and passes it down, because letting NoteThrottled walk the stack
        /// would report this method instead of the code that called it.
        /// </summary>
        [DebuggerStepThrough]
        public bool BadThrottled(ref DateTime? next, double seconds, string text)
        {
            // The pre-resolved caller makes GetCaller inside NoteThrottled return it unchanged.
            return NoteThrottled(ref next, seconds, Log.NoteKind.Bad, text, 0, GetCaller(false));
        }


        /// <summary>
        /// Throttle check shared by the throttled methods. It mutates the caller's variable and
        /// always measures in UTC.
        /// </summary>
        [DebuggerStepThrough]
        private static bool IsDue(ref DateTime? next, double seconds)
        {
            // A null slot becomes DateTime.MinValue, so the first check is always due.
            if (!next.HasValue) { next = DateTime.MinValue; }
            // Still inside the quiet window: nothing is updated.
            if (DateTime.UtcNow < next.Value) { return false; }
            // Opens the next window from now. With seconds = 5 and a call at t, calls before t+5
            // return false and the first call at or after t+5 returns true and moves the window
            // on; zero or negative seconds make every call due.
            next = DateTime.UtcNow.AddSeconds(seconds); return true;
        }
















        /// <summary>
        /// Same repeat rule as RepeatStandout, but each line goes through NoteWithLevel, which
        /// walks the stack on every iteration.
        /// </summary>
        [DebuggerStepThrough]
        public void RepeatStandoutLevel(int repeat, string text)
        {
            // As in RepeatStandout, a positive repeat gives five lines per unit and anything else
            // gives one.
            int count = 1;
            if (repeat > 0) { count = repeat * 5; }
            for (int index = 0; index < count; index++) { NoteWithLevel(Log.NoteKind.Standout, "Dbg> *** " + text + " ***"); }
        }





        /// <summary>
        /// Info goes to NLog as Info and is tagged "[Info]" on the console.
        /// </summary>
        [DebuggerStepThrough]
        public void Info(string text) { Write(Log.Severity.Info, Log.NoteKind.None, null, text, null, GetCaller(false)); }

        /// <summary>
        /// An Info entry with the given module and the short caller label.
        /// </summary>
        [DebuggerStepThrough]
        public void InfoModule(string module, string text) { Write(Log.Severity.Info, Log.NoteKind.None, module, text, null, GetCaller(false)); }

        /// <summary>
        /// An Info entry with no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void InfoNoCaller(string text) { Write(Log.Severity.Info, Log.NoteKind.None, null, text, null, null); }

        /// <summary>
        /// An Info entry with the given module and no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void InfoModuleNoCaller(string module, string text) { Write(Log.Severity.Info, Log.NoteKind.None, module, text, null, null); }




        /// <summary>
        /// Throttled like DebugThrottled, but logs at Info with no caller.
        /// </summary>
        [DebuggerStepThrough]
        public bool InfoThrottled(ref DateTime? next, double seconds, string text)
        {
            if (!IsDue(ref next, seconds)) { return false; } InfoNoCaller(text); return true;
        }




        /// <summary>
        /// Warn and Error use the detailed caller form, giving "Outer.Full::Method -&gt;
        /// Inner.Full::Method" when an outer frame exists.
        /// </summary>
        [DebuggerStepThrough]
        public void Warn(string text) { Write(Log.Severity.Warn, Log.NoteKind.None, null, text, null, GetCaller(true)); }

        /// <summary>
        /// A Warn entry with the given module and the detailed caller label.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnModule(string module, string text) { Write(Log.Severity.Warn, Log.NoteKind.None, module, text, null, GetCaller(true)); }

        /// <summary>
        /// A Warn entry with no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnNoCaller(string text) { Write(Log.Severity.Warn, Log.NoteKind.None, null, text, null, null); }

        /// <summary>
        /// A Warn entry with the given module and no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnModuleNoCaller(string module, string text) { Write(Log.Severity.Warn, Log.NoteKind.None, module, text, null, null); }




        /// <summary>
        /// Sets HasProblems through Write, like Warn.
        /// </summary>
        [DebuggerStepThrough]
        public void Error(string text) { Write(Log.Severity.Error, Log.NoteKind.None, null, text, null, GetCaller(true)); }

        /// <summary>
        /// An Error entry with the given module and the detailed caller label.
        /// </summary>
        [DebuggerStepThrough]
        public void ErrorModule(string module, string text) { Write(Log.Severity.Error, Log.NoteKind.None, module, text, null, GetCaller(true)); }

        /// <summary>
        /// An Error entry with no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void ErrorNoCaller(string text) { Write(Log.Severity.Error, Log.NoteKind.None, null, text, null, null); }

        /// <summary>
        /// An Error entry with the given module and no caller.
        /// </summary>
        [DebuggerStepThrough]
        public void ErrorModuleNoCaller(string module, string text) { Write(Log.Severity.Error, Log.NoteKind.None, module, text, null, null); }



        /// <summary>
        /// The flag only selects the severity; both branches carry the detailed caller.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnOrError(bool isWarning, string text)
        {
            if (isWarning) { Write(Log.Severity.Warn, Log.NoteKind.None, null, text, null, GetCaller(true)); }
            else { Write(Log.Severity.Error, Log.NoteKind.None, null, text, null, GetCaller(true)); }
        }

        /// <summary>
        /// Same as WarnOrError, with the given module.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnOrErrorModule(string module, bool isWarning, string text)
        {
            if (isWarning) { Write(Log.Severity.Warn, Log.NoteKind.None, module, text, null, GetCaller(true)); }
            else { Write(Log.Severity.Error, Log.NoteKind.None, module, text, null, GetCaller(true)); }
        }

        /// <summary>
        /// text may stay null: NLog then gets the bare exception, and handlers always get
        /// Log.ExceptionText.
        /// </summary>
        [DebuggerStepThrough]
        public void ErrorException(Exception exception, string text = null)
        {
            Write(Log.Severity.Error, Log.NoteKind.None, null, text, exception, GetCaller(true));
        }

        /// <summary>
        /// Same as ErrorException, with the given module.
        /// </summary>
        [DebuggerStepThrough]
        public void ErrorModuleException(string module, Exception exception, string text = null)
        {
            Write(Log.Severity.Error, Log.NoteKind.None, module, text, exception, GetCaller(true));
        }



        /// <summary>
        /// Logged as a Bad note, so NLog receives only the text at Warn level while handlers
        /// receive the exception text.
        /// </summary>
        [DebuggerStepThrough]
        public void BadException(Exception exception, string text = null)
        {
            Write(Log.Severity.Note, Log.NoteKind.Bad, null, text, exception, GetCaller(true));
        }







        /// <summary>
        /// A null gate logs unconditionally through Warn; otherwise the gate's Allow decides
        /// whether anything is written.
        /// </summary>
        public void WarnGated(Log.LogGate gate, string text) { if (gate == null) { Warn(text); } else { if (!gate.Allow()) { return; } Write(Log.Severity.Warn, Log.NoteKind.None, null, text, null, GetCaller(true)); } }
        /// <summary>
        /// Same gating as WarnGated, at Error severity.
        /// </summary>
        public void ErrorGated(Log.LogGate gate, string text) { if (gate == null) { Error(text); } else { if (!gate.Allow()) { return; } Write(Log.Severity.Error, Log.NoteKind.None, null, text, null, GetCaller(true)); } }








        /// <summary>
        /// Goes through ErrorAt, so the text for the category is recorded at Error severity and
        /// sets HasProblems.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnFormatted(Log.LogCategory category)
        {
            ErrorAt(null, Log.GetText(category), GetCaller(true));
        }

        /// <summary>
        /// Same as WarnFormatted, with the given module.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnFormattedModule(string module, Log.LogCategory category)
        {
            ErrorAt(module, Log.GetText(category), GetCaller(true));
        }




        /// <summary>
        /// Each of these WarnWith methods differs only in the category passed; all go through
        /// ErrorAt, so they record at Error severity with the detailed caller.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnPlain(string module = null) { ErrorAt(module, Log.LogCategory.Plain, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnDetailed(string module = null) { ErrorAt(module, Log.LogCategory.Detailed, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithCode(string module = null) { ErrorAt(module, Log.LogCategory.Code, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithState(string module = null) { ErrorAt(module, Log.LogCategory.State, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithSource(string module = null) { ErrorAt(module, Log.LogCategory.Source, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithTarget(string module = null) { ErrorAt(module, Log.LogCategory.Target, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithResult(string module = null) { ErrorAt(module, Log.LogCategory.Result, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithOrigin(string module = null) { ErrorAt(module, Log.LogCategory.Origin, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithSize(string module = null) { ErrorAt(module, Log.LogCategory.Size, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithReason(string module = null) { ErrorAt(module, Log.LogCategory.Reason, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithCount(string module = null) { ErrorAt(module, Log.LogCategory.Count, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithTiming(string module = null) { ErrorAt(module, Log.LogCategory.Timing, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithPath(string module = null) { ErrorAt(module, Log.LogCategory.Path, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithKey(string module = null) { ErrorAt(module, Log.LogCategory.Key, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithId(string module = null) { ErrorAt(module, Log.LogCategory.Id, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithValue(string module = null) { ErrorAt(module, Log.LogCategory.Value, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithFlag(string module = null) { ErrorAt(module, Log.LogCategory.Flag, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithTag(string module = null) { ErrorAt(module, Log.LogCategory.Tag, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithMode(string module = null) { ErrorAt(module, Log.LogCategory.Mode, GetCaller(true)); }




        /// <summary>
        /// Caller is resolved by the public method and passed in, keeping the stack distance fixed.
        /// </summary>
        [DebuggerStepThrough]
        private void ErrorAt(string module, string text, string caller) { Write(Log.Severity.Error, Log.NoteKind.None, module, text, null, caller); }

        /// <summary>
        /// Overload that resolves the category text itself.
        /// </summary>
        [DebuggerStepThrough]
        private void ErrorAt(string module, Log.LogCategory category, string caller) { Write(Log.Severity.Error, Log.NoteKind.None, module, Log.GetText(category), null, caller); }




        /// <summary>
        /// Goes through WarnAt, so it records at Warn severity; the detailed caller is still looked
        /// up and attached.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnFormattedNoCaller(Log.LogCategory category)
        {
            WarnAt(null, Log.GetText(category), GetCaller(true));
        }

        /// <summary>
        /// Same as WarnFormattedNoCaller, with the given module.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnFormattedModuleNoCaller(string module, Log.LogCategory category)
        {
            WarnAt(module, Log.GetText(category), GetCaller(true));
        }




        /// <summary>
        /// Like the WarnWith family above, but routed through WarnAt, so these record at Warn
        /// severity.
        /// </summary>
        [DebuggerStepThrough]
        public void WarnDetailedNoCaller(string module = null) { WarnAt(module, Log.LogCategory.Detailed, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithSourceNoCaller(string module = null) { WarnAt(module, Log.LogCategory.Source, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithSizeNoCaller(string module = null) { WarnAt(module, Log.LogCategory.Size, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithPathNoCaller(string module = null) { WarnAt(module, Log.LogCategory.Path, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithTagNoCaller(string module = null) { WarnAt(module, Log.LogCategory.Tag, GetCaller(true)); }

        [DebuggerStepThrough]
        public void WarnWithIdNoCaller(string module = null) { WarnAt(module, Log.LogCategory.Id, GetCaller(true)); }





        /// <summary>
        /// Warn-severity counterpart of ErrorAt, taking a pre-resolved caller.
        /// </summary>
        [DebuggerStepThrough]
        private void WarnAt(string module, string text, string caller) { Write(Log.Severity.Warn, Log.NoteKind.None, module, text, null, caller); }

        /// <summary>
        /// Overload that resolves the category text itself.
        /// </summary>
        [DebuggerStepThrough]
        private void WarnAt(string module, Log.LogCategory category, string caller) { Write(Log.Severity.Warn, Log.NoteKind.None, module, Log.GetText(category), null, caller); }







        /// <summary>
        /// Returns the condition unchanged and logs at Error only when it is false, so it can guard
        /// an early return inline.
        /// </summary>
        public bool WarnUnless(bool condition, string text) { if (condition) { return true; } ErrorAt(null, text, GetCaller(true)); return false; }
        /// <summary>
        /// Same as WarnUnless, with the message taken from the category text.
        /// </summary>
        public bool WarnUnlessFormatted(bool condition, Log.LogCategory category) { if (condition) { return true; } ErrorAt(null, category, GetCaller(true)); return false; }
        /// <summary>
        /// Logs the Target category text at Error when value is null and returns false; otherwise
        /// returns true silently.
        /// </summary>
        public bool CheckNotNull(object value) { if (value != null) { return true; } ErrorAt(null, Log.LogCategory.Target, GetCaller(true)); return false; }





        /// <summary>
        /// Logs at Fatal with an "(Exit) " prefix, then always throws. Write swallows its own
        /// failures, so the throw is reached even if logging fails. Fatal does not set HasProblems.
        /// </summary>
        public void FatalExit(string text) { Write(Log.Severity.Fatal, Log.NoteKind.None, null, "(Exit) " + text, null, GetCaller(true)); throw new Exception("Exiting... [ " + text + " ]"); }




        /// <summary>
        /// With the default empty text, the log line is just "(Assert) " and the exception message
        /// is "Assert!   ".
        /// </summary>
        [DebuggerStepThrough]
        public void Assert(bool condition, string text = "")
        {
            // A true condition returns before any logging or stack walk.
            if (condition) { return; }
            // Logs at Fatal with the detailed caller before throwing.
            Write(Log.Severity.Fatal, Log.NoteKind.None, null, "(Assert) " + text, null, GetCaller(true));
            // The exception carries only the text, not the caller.
            throw new Exception("Assert!   " + text);
        }

        /// <summary>
        /// Like Assert, with the message built from the category text.
        /// </summary>
        [DebuggerStepThrough]
        public void AssertFormatted(bool condition, Log.LogCategory category)
        {
            if (condition) { return; }
            // The category text is fetched once for the log and again for the exception message.
            Write(Log.Severity.Fatal, Log.NoteKind.None, null, "(Assert) " + Log.GetText(category), null, GetCaller(true));
            throw new Exception("Assert!   " + Log.GetText(category));
        }






        /// <summary>
        /// The reported method is found by skipping stackDepth frames (2 plus the constructor's
        /// depthOffset) from here. Every extra wrapper between a public method and this call changes
        /// which frame is reported, so wrappers compute the caller themselves and pass it down.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerStepThrough]
        private string GetCaller(bool detailed, string caller = null)
        {
            // A non-empty caller supplied by a wrapper wins and skips the stack walk entirely.
            if (StringHelper.IsNotEmpty(caller)) { return caller; }

            // Any failure during the walk yields "??" rather than an exception, for example a
            // stack shallower than the skip count or a frame whose method has no declaring type.
            try
            {
                // The detailed form is used by Warn, Error, Fatal and their variants; the short
                // form by the rest.
                if (detailed)
                {
                    // Frame 0 of the skipped trace is the method that called the public logger
                    // method.
                    StackTrace trace = new StackTrace(stackDepth, false);
                    MethodBase method = trace.GetFrame(0).GetMethod();
                    // Frame 1 is one level further out; the null-conditional handles a trace that
                    // ends at frame 0.
                    MethodBase outerMethod = trace.GetFrame(1)?.GetMethod();
                    if (outerMethod != null)
                    {
                        // Example: "App.Ui.Form::OnClick -> App.Net.Client::Send", with full type
                        // names, which TrimCaller may shorten later.
                        return outerMethod.DeclaringType.FullName + "::" + outerMethod.Name + " -> " + method.DeclaringType.FullName + "::" + method.Name;
                    }
                    // Used when no outer frame exists, giving just the inner method.
                    return method.DeclaringType.FullName + "::" + method.Name;
                }
                else
                {
                    // The short form uses the unqualified type name and only the immediate caller,
                    // for example "Client::Send".
                    StackTrace trace = new StackTrace(stackDepth, false);
                    MethodBase method = trace.GetFrame(0).GetMethod();
                    return method.DeclaringType.Name + "::" + method.Name;
                }
            }
            catch (Exception) { return "??"; }
        }




        /// <summary>
        /// Returns "Log" when no name is set, otherwise the name with "_Log" appended, so "Net"
        /// gives "Net_Log".
        /// </summary>
        public override string ToString() { if (name == null) { return "Log"; } return name + "_Log"; }
    }
}
