// Stand-in for the TracerX logging library: only the members the service calls. Named loggers
// take their file and console levels from a small XML file (Xml.Configure) or inherit Root's,
// and write plain text lines to the log file and the console.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace TracerX
{
    public enum TraceLevel
    {
        Undefined, Off, Fatal, Error, Warn, Info, Debug, Verbose, Inherited
    }

    public class Logger
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, Logger> loggers = new Dictionary<string, Logger>();
        private static StreamWriter file;

        [ThreadStatic]
        private static int indent;
        [ThreadStatic]
        private static string method;
        [ThreadStatic]
        private static Logger current;

        private readonly string name;
        private TraceLevel fileLevel = TraceLevel.Inherited;
        private TraceLevel consoleLevel = TraceLevel.Inherited;

        public static readonly Logger Root = new Logger("Root", TraceLevel.Info, TraceLevel.Off);

        private Logger(string name, TraceLevel fileLevel, TraceLevel consoleLevel)
        {
            this.name = name;
            this.fileLevel = fileLevel;
            this.consoleLevel = consoleLevel;
        }

        public static Logger GetLogger(string name)
        {
            lock (sync)
            {
                if (name == Root.name)
                {
                    return Root;
                }
                Logger logger;
                if (!loggers.TryGetValue(name, out logger))
                {
                    logger = new Logger(name, TraceLevel.Inherited, TraceLevel.Inherited);
                    loggers.Add(name, logger);
                }
                return logger;
            }
        }

        /// <summary>
        /// The logger of the innermost open *Call on this thread, else Root.
        /// </summary>
        public static Logger Current
        {
            get { return current ?? Root; }
        }

        public TraceLevel FileTraceLevel
        {
            // An Inherited or Undefined level falls back to Root's only, where TracerX takes it
            // from the nearest ancestor in the dotted-name hierarchy of loggers.
            get { return Effective(fileLevel, Root.fileLevel); }
            set { fileLevel = value; }
        }

        public TraceLevel ConsoleTraceLevel
        {
            get { return Effective(consoleLevel, Root.consoleLevel); }
            set { consoleLevel = value; }
        }

        private static TraceLevel Effective(TraceLevel own, TraceLevel root)
        {
            return (own == TraceLevel.Inherited || own == TraceLevel.Undefined) ? root : own;
        }

        private bool IsOn(TraceLevel level)
        {
            return (file != null && level <= FileTraceLevel) || level <= ConsoleTraceLevel;
        }

        private void Write(TraceLevel level, string msg)
        {
            bool toFile = level <= FileTraceLevel;
            bool toConsole = level <= ConsoleTraceLevel;
            if (!toFile && !toConsole)
            {
                return;
            }
            string thread = Thread.CurrentThread.Name ?? ("Thread " + Thread.CurrentThread.ManagedThreadId);
            object[] values = { DateTime.Now, level, thread, name, method, new string(' ', 2 * indent), msg };
            lock (sync)
            {
                if (toFile && file != null)
                {
                    // Lines go to the file as formatted text, where TracerX writes a binary log
                    // file read with its viewer.
                    file.WriteLine(FileLogging.Format, values);
                }
                if (toConsole)
                {
                    Console.WriteLine(ConsoleLogging.Format, values);
                    Console.Out.Flush();
                }
            }
        }

        private static string Join(object[] msg)
        {
            return string.Concat(msg);
        }

        private static string Format(string format, object[] args)
        {
            // A format without arguments is written as it is, braces and all.
            return (args == null || args.Length == 0) ? format : string.Format(format, args);
        }

        public void Error(params object[] msg) { if (IsOn(TraceLevel.Error)) Write(TraceLevel.Error, Join(msg)); }
        public void Warn(params object[] msg) { if (IsOn(TraceLevel.Warn)) Write(TraceLevel.Warn, Join(msg)); }
        public void Info(params object[] msg) { if (IsOn(TraceLevel.Info)) Write(TraceLevel.Info, Join(msg)); }
        public void Debug(params object[] msg) { if (IsOn(TraceLevel.Debug)) Write(TraceLevel.Debug, Join(msg)); }
        public void Verbose(params object[] msg) { if (IsOn(TraceLevel.Verbose)) Write(TraceLevel.Verbose, Join(msg)); }

        public void ErrorFormat(string format, params object[] args) { if (IsOn(TraceLevel.Error)) Write(TraceLevel.Error, Format(format, args)); }
        public void WarnFormat(string format, params object[] args) { if (IsOn(TraceLevel.Warn)) Write(TraceLevel.Warn, Format(format, args)); }
        public void InfoFormat(string format, params object[] args) { if (IsOn(TraceLevel.Info)) Write(TraceLevel.Info, Format(format, args)); }
        public void DebugFormat(string format, params object[] args) { if (IsOn(TraceLevel.Debug)) Write(TraceLevel.Debug, Format(format, args)); }
        public void VerboseFormat(string format, params object[] args) { if (IsOn(TraceLevel.Verbose)) Write(TraceLevel.Verbose, Format(format, args)); }

        public CallEnder InfoCall(string methodName) { return new CallEnder(this, TraceLevel.Info, methodName); }
        public CallEnder DebugCall(string methodName) { return new CallEnder(this, TraceLevel.Debug, methodName); }
        public CallEnder VerboseCall(string methodName) { return new CallEnder(this, TraceLevel.Verbose, methodName); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CallEnder InfoCall() { return new CallEnder(this, TraceLevel.Info, CallerName()); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CallEnder DebugCall() { return new CallEnder(this, TraceLevel.Debug, CallerName()); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CallEnder VerboseCall() { return new CallEnder(this, TraceLevel.Verbose, CallerName()); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string CallerName()
        {
            // Frame 0 is this method, frame 1 the *Call method, frame 2 its caller.
            MethodBase caller = new StackFrame(2, false).GetMethod();
            return caller == null ? "?" : caller.Name;
        }

        /// <summary>
        /// Logs the entry of a call when created and its exit when disposed; lines logged in
        /// between on the same thread are indented and carry the call's method name.
        /// </summary>
        public class CallEnder : IDisposable
        {
            private readonly Logger logger;
            private readonly TraceLevel level;
            private readonly string methodName;
            private readonly string outerMethod;
            private readonly Logger outerLogger;
            private bool open;

            internal CallEnder(Logger logger, TraceLevel level, string methodName)
            {
                if (!logger.IsOn(level))
                {
                    return;
                }
                this.logger = logger;
                this.level = level;
                this.methodName = methodName;
                outerMethod = method;
                outerLogger = current;
                method = methodName;
                current = logger;
                logger.Write(level, "{ " + methodName + " entered");
                indent++;
                open = true;
            }

            public void Dispose()
            {
                if (!open)
                {
                    return;
                }
                open = false;
                indent--;
                logger.Write(level, "} " + methodName + " exiting");
                method = outerMethod;
                current = outerLogger;
            }
        }

        /// <summary>
        /// Reads logger levels from a file such as
        /// &lt;TracerX&gt;&lt;Logger name="Root" file="Info" console="Off" /&gt;&lt;/TracerX&gt;.
        /// </summary>
        public static class Xml
        {
            public static bool Configure(string path)
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                foreach (XmlElement element in doc.GetElementsByTagName("Logger"))
                {
                    Logger logger = GetLogger(element.GetAttribute("name"));
                    if (element.HasAttribute("file"))
                    {
                        logger.fileLevel = (TraceLevel)Enum.Parse(typeof(TraceLevel), element.GetAttribute("file"), true);
                    }
                    if (element.HasAttribute("console"))
                    {
                        logger.consoleLevel = (TraceLevel)Enum.Parse(typeof(TraceLevel), element.GetAttribute("console"), true);
                    }
                }
                return true;
            }
        }

        public static class FileLogging
        {
            internal static string Format = ToFormat("{time:yyyy/MM/dd HH:mm:ss.fff} {level} {thname} {logger}+{method} {ind}{msg}");

            /// <summary>
            /// %EXEDIR% stands for the directory of the program; '\' and '/' both separate folders.
            /// </summary>
            public static string Directory { get; set; }

            public static string Name { get; set; }

            public static bool Open()
            {
                string exeDir = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                string dir = (Directory ?? "%EXEDIR%").Replace("%EXEDIR%", exeDir)
                    .Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                System.IO.Directory.CreateDirectory(dir);
                StreamWriter writer = new StreamWriter(Path.Combine(dir, Name ?? "TracerX.log"), true);
                writer.AutoFlush = true;
                lock (sync)
                {
                    if (file != null)
                    {
                        file.Dispose();
                    }
                    file = writer;
                }
                return true;
            }
        }

        public static class ConsoleLogging
        {
            internal static string Format = ToFormat("{time:HH:mm:ss.fff} {level} {thname} {logger}+{method} {ind}{msg}");

            /// <summary>
            /// Tokens: {time[:format]}, {level}, {thname}, {logger}, {method}, {ind}, {msg}.
            /// </summary>
            public static string FormatString
            {
                set { Format = ToFormat(value); }
            }
        }

        private static readonly string[] tokens = { "time", "level", "thname", "logger", "method", "ind", "msg" };

        // Turns the token format into a string.Format pattern over the values Write passes.
        private static string ToFormat(string tokenFormat)
        {
            string escaped = tokenFormat.Replace("{", "{{").Replace("}", "}}");
            return Regex.Replace(escaped, @"\{\{(\w+)(:[^}]*)?\}\}", m =>
            {
                int index = Array.IndexOf(tokens, m.Groups[1].Value);
                return index < 0 ? m.Value : "{" + index + m.Groups[2].Value + "}";
            });
        }
    }
}
