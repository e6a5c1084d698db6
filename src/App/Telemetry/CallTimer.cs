/*
 * Timing and logging entry points whose calls exist only at call sites: each method carries
 * Conditional("LOG_TIME_CALLS"), so the compiler drops every call, along with evaluation of its
 * arguments, unless the calling code defines that symbol. DebuggerStepThrough makes the debugger
 * step over them.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace App.Telemetry {
    public static class CallTimer {
        /// <summary>
        /// As a const, this value is copied into callers at compile time, so changing it requires
        /// rebuilding them.
        /// </summary>
        public const string LogPrefix = "~~~ ";

        /// <summary>
        /// LogCall() with no arguments binds here rather than to overloads whose parameters are all
        /// optional, because C# prefers the candidate that needs no default values.
        /// </summary>
        [Conditional("LOG_TIME_CALLS"), DebuggerStepThrough]
        public static void LogCall() {
        }

        [Conditional("LOG_TIME_CALLS"), DebuggerStepThrough]
        public static void LogCall(DateTime startTime, bool gc = false) {
        }

        /// <summary>
        /// When callers omit caller and fileName, the compiler fills them with the calling member's
        /// name and source path.
        /// </summary>
        [Conditional("LOG_TIME_CALLS"), DebuggerStepThrough]
        public static void LogCall(DateTime startTime, bool gc = false, byte read = 0, [CallerMemberName] string caller = "",
                [CallerFilePath] string fileName = "") {
        }

        [Conditional("LOG_TIME_CALLS"), DebuggerStepThrough]
        public static void LogCall(bool gc = false, byte read = 0, [CallerMemberName] string caller = "", [CallerFilePath] string fileName = "") {
        }

        [Conditional("LOG_TIME_CALLS"), DebuggerStepThrough]
        public static void LogCall(string details, bool gc = false, byte read = 0, [CallerMemberName] string caller = "", [CallerFilePath] string fileName = "") {
        }

        [Conditional("LOG_TIME_CALLS"), DebuggerStepThrough]
        public static void LogMessage(string details = null, bool gc = false, byte read = 0, [CallerMemberName] string caller = "", [CallerFilePath] string fileName = "") {
        }

        [Conditional("LOG_TIME_CALLS"), DebuggerStepThrough]
        public static void LogCall(string details, bool gc = false) {
        }

        /// <summary>
        /// LogCall("x") binds here, ahead of the overloads that would need defaults for gc.
        /// </summary>
        [Conditional("LOG_TIME_CALLS"), DebuggerStepThrough]
        public static void LogCall(string details) {
        }
    }
}
