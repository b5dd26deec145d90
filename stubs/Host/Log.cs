// Stand-in for the Atlas host server's logging (CALBEREL.Atlas.Log): every line goes to System.Diagnostics.Trace, all levels enabled.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.Log
{
    public enum ATLogLevel
    {
        DEBUGHIGH,
        DEBUG,
        INFO,
        WARNING,
        ERROR,
        ALERT,
        DebugHigh = DEBUGHIGH
    }

    public enum ATLogEventType
    {
        ERROR,
        Error = ERROR,
        FatalError,
        ALERT,
        STARTUP
    }

    public interface IATLogging
    {
        bool IsDebugEnabled { get; }

        bool IsLogEnabled(ATLogLevel level);

        void Fail(string source, string msg, params object[] args);

        void Assert(bool condition, string source);

        void Assert(bool condition, string source, string msg, params object[] args);

        void WriteLine(string source, string msg, params object[] args);

        void WriteLineIf(bool condition, string source, string msg, params object[] args);

        void LOG_DEBUG(string source, string msg, params object[] args);

        void LOG_DEBUGHIGH(string source, string msg, params object[] args);

        void LOG_INFO(string source, string msgResId, params object[] args);

        void LOG_WARNING(string source, string msgResId, params object[] args);

        void LOG_ERROR(string source, string msgResId, params object[] args);

        void LOG_ALERT(string source, string msgResId, params object[] args);
    }

    public interface IATLoggingEx
    {
        bool IsLogEnabled(ATLogLevel level);

        void LOG_DEBUG(string source, string msg);

        void LOG_DEBUGHIGH(string source, string msg);

        void LOG_DEBUGHIGH(ATLogEventType eventType, string source, string msg);

        void LOG_WARNING(ATLogEventType eventType, string source, string msg);

        void LOG_ERROR(string source, Exception exception);

        void LOG_ERROR(ATLogEventType eventType, string source, string msg);

        void INFO(string msg);

        void INFO(string msg, List<object> args);

        void INFO(Func<string> getMsg);

        void ERROR(string msg, params object[] args);

        void ERROR(Exception exception);

        void ERROR(Exception exception, List<object> args);

        void ERROR(ATResourceString msg);
    }

    internal static class ATLogWriter
    {
        public static void Write(string category, string level, string source, string text)
        {
            if (string.IsNullOrEmpty(source))
            {
                Trace.WriteLine(string.Format("[{0}] {1}", level, text), category);
            }
            else
            {
                Trace.WriteLine(string.Format("[{0}] {1}: {2}", level, source, text), category);
            }
        }

        public static string Format(string msg, object[] args)
        {
            msg = msg ?? string.Empty;
            if (args == null || args.Length == 0)
            {
                return msg;
            }

            if (msg.IndexOf('{') >= 0)
            {
                try
                {
                    return string.Format(CultureInfo.InvariantCulture, msg, args);
                }
                catch (FormatException)
                {
                }
            }

            return Append(msg, args);
        }

        public static string Append(string msg, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return msg;
            }

            return msg + ": " + string.Join(", ", args.Select(arg => arg == null ? "null" : arg.ToString()));
        }
    }

    public class ATLogging : IATLogging
    {
        private readonly string _module;
        private readonly string _category;
        private readonly string _resourceModule;

        public ATLogging(string module, string category) : this(module, category, module)
        {
        }

        public ATLogging(string module, string category, string resourceModule)
        {
            _module = module;
            _category = category;
            _resourceModule = resourceModule;
        }

        public bool IsDebugEnabled
        {
            get { return true; }
        }

        public bool IsLogEnabled(ATLogLevel level)
        {
            return true;
        }

        public void Fail(string source, string msg, params object[] args)
        {
            Write("FAIL", source, ATLogWriter.Format(msg, args));
        }

        public void Assert(bool condition, string source)
        {
            if (!condition)
            {
                Write("ASSERT", source, "assertion failed");
            }
        }

        public void Assert(bool condition, string source, string msg, params object[] args)
        {
            if (!condition)
            {
                Write("ASSERT", source, ATLogWriter.Format(msg, args));
            }
        }

        public void WriteLine(string source, string msg, params object[] args)
        {
            Write("TRACE", source, ATLogWriter.Format(msg, args));
        }

        public void WriteLineIf(bool condition, string source, string msg, params object[] args)
        {
            if (condition)
            {
                WriteLine(source, msg, args);
            }
        }

        public void LOG_DEBUG(string source, string msg, params object[] args)
        {
            Write("DEBUG", source, ATLogWriter.Format(msg, args));
        }

        public void LOG_DEBUGHIGH(string source, string msg, params object[] args)
        {
            Write("DEBUGHIGH", source, ATLogWriter.Format(msg, args));
        }

        public void LOG_INFO(string source, string msgResId, params object[] args)
        {
            Write("INFO", source, FromResource(msgResId, args));
        }

        public void LOG_WARNING(string source, string msgResId, params object[] args)
        {
            Write("WARNING", source, FromResource(msgResId, args));
        }

        public void LOG_ERROR(string source, string msgResId, params object[] args)
        {
            Write("ERROR", source, FromResource(msgResId, args));
        }

        public void LOG_ALERT(string source, string msgResId, params object[] args)
        {
            Write("ALERT", source, FromResource(msgResId, args));
        }

        private string FromResource(string msgResId, object[] args)
        {
            string text = string.IsNullOrEmpty(msgResId) ? string.Empty : ATResourceServices.GetString(_resourceModule, msgResId);
            return ATLogWriter.Format(text, args);
        }

        private void Write(string level, string source, string text)
        {
            ATLogWriter.Write(_module + "/" + _category, level, source, text);
        }
    }

    public class ATLoggingEx : IATLoggingEx
    {
        private readonly string _module;
        private readonly string _category;

        public ATLoggingEx(string module, string category)
        {
            _module = module;
            _category = category;
        }

        public bool IsLogEnabled(ATLogLevel level)
        {
            return true;
        }

        public void LOG_DEBUG(string source, string msg)
        {
            Write("DEBUG", source, msg);
        }

        public void LOG_DEBUGHIGH(string source, string msg)
        {
            Write("DEBUGHIGH", source, msg);
        }

        public void LOG_DEBUGHIGH(ATLogEventType eventType, string source, string msg)
        {
            Write("DEBUGHIGH/" + eventType, source, msg);
        }

        public void LOG_WARNING(ATLogEventType eventType, string source, string msg)
        {
            Write("WARNING/" + eventType, source, msg);
        }

        public void LOG_ERROR(string source, Exception exception)
        {
            Write("ERROR", source, exception == null ? "null" : exception.ToString());
        }

        public void LOG_ERROR(ATLogEventType eventType, string source, string msg)
        {
            Write("ERROR/" + eventType, source, msg);
        }

        public void INFO(string msg)
        {
            Write("INFO", null, msg);
        }

        public void INFO(string msg, List<object> args)
        {
            Write("INFO", null, ATLogWriter.Format(msg, args == null ? null : args.ToArray()));
        }

        public void INFO(Func<string> getMsg)
        {
            Write("INFO", null, getMsg == null ? string.Empty : getMsg());
        }

        public void ERROR(string msg, params object[] args)
        {
            Write("ERROR", null, ATLogWriter.Format(msg, args));
        }

        public void ERROR(Exception exception)
        {
            Write("ERROR", null, exception == null ? "null" : exception.ToString());
        }

        public void ERROR(Exception exception, List<object> args)
        {
            string text = exception == null ? "null" : exception.ToString();
            Write("ERROR", null, ATLogWriter.Append(text, args == null ? null : args.ToArray()));
        }

        public void ERROR(ATResourceString msg)
        {
            Write("ERROR", null, msg == null ? "null" : msg.ToString());
        }

        private void Write(string level, string source, string text)
        {
            ATLogWriter.Write(_module + "/" + _category, level, source, text);
        }
    }
}
