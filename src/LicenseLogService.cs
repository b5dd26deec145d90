/*
 * A static front for the license module's logging. Most methods forward to an IATLogging object
 * created on first use. The lambda overload of LOG_DEBUGHIGH and the request and result logging
 * use a separate IATLoggingEx object. Both objects are created with fixed module and category
 * names under one shared lock. The request-logging methods do nothing, not even invoke the
 * caller's source delegate, unless DEBUGHIGH is enabled. They split long request lists into
 * messages of at most ten entries, each headed by a banner.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.License.BranchLicenses;

namespace CALBEREL.Atlas.License
{
	/// <summary>
	/// Declared abstract and holds only static members, so it is used through the class name.
	/// </summary>
	internal abstract class LicenseLogService
	{
		private static string							 m_logModule	 = "Atlas";
		private static string							 m_logCategory	 = "Atlas.LogCategory.License";
		/// <summary>
		/// While this is empty, Instance uses the two-argument ATLogging constructor; a non-empty
		/// value selects the constructor that takes a resource identifier.
		/// </summary>
		private static string							 m_resIdentifier = "";

		/// <summary>
		/// A boxed integer that serves only as the lock object; both properties share it, so
		/// creating either logger is serialized.
		/// </summary>
		private static object							 m_cs		 = 1;
		private static IATLogging						 m_log		 = null;
		private static IATLoggingEx						 m_logEx	 = null;

		#region Public

		public static IATLogging Instance
		{ get {
			// Double-checked creation: the outer test skips the lock once the logger exists, and
			// the inner test keeps two racing threads from creating two instances.
			if (m_log == null)
			{
				lock (m_cs)
				{
					if (m_log == null)
					{
						if (m_resIdentifier.Length > 0)
                            m_log = new ATLogging(m_logModule, m_logCategory, m_resIdentifier);
						else
                            m_log = new ATLogging(m_logModule, m_logCategory);
					}
				}
			}
			return m_log;
		} }

		/// <summary>
		/// A different object from Instance with the same module and category; the resource
		/// identifier is never passed to it.
		/// </summary>
		public static IATLoggingEx InstanceEx
		{ get {
			if (m_logEx == null)
			{
				lock (m_cs)
				{
					if (m_logEx == null)
						m_logEx = new ATLoggingEx(m_logModule, m_logCategory);
				}
			}
			return m_logEx;
		} }

		public static void Fail(string a_logSource, string a_msg)
		{
            Instance.Fail(a_logSource, a_msg);
		}

		public static void Fail(string a_logSource, string a_msg, params object[] a_msgArgs)
		{
            Instance.Fail(a_logSource, a_msg, a_msgArgs);
		}

		public static void Assert(bool a_switch, string a_logSource)
		{
			// The call is forwarded only when the assertion fails, so a passing assertion never
			// creates the logger.
			if (!a_switch)
                Instance.Assert(a_switch, a_logSource);
		}

		public static void Assert(bool a_switch, string a_logSource, string a_msg)
		{
			if (!a_switch)
                Instance.Assert(a_switch, a_logSource, a_msg);
		}

		public static void Assert(bool a_switch, string a_logSource, string a_msg, params object[] a_msgArgs)
		{
			if (!a_switch)
                Instance.Assert(a_switch, a_logSource, a_msg, a_msgArgs);
		}

        public static void WriteLine(string a_logSource, string a_msg)
		{
            Instance.WriteLine(a_logSource, a_msg);
		}

        public static void WriteLine(string a_logSource, string a_msg, params object[] a_msgArgs)
		{
            Instance.WriteLine(a_logSource, a_msg, a_msgArgs);
		}

        public static void WriteLineIf(bool a_condition, string a_logSource, string a_msg)
		{
			// Forwards only when the condition is true, and then passes that true value on.
			if (a_condition) 
                Instance.WriteLineIf(a_condition, a_logSource, a_msg);
		}

        public static void WriteLineIf(bool a_condition, string a_logSource, string a_msg, params object[] a_msgArgs)
		{
			if (a_condition) 
                Instance.WriteLineIf(a_condition, a_logSource, a_msg, a_msgArgs);
		}

		public static bool IsDebugEnabled
		{
			get
			{
				return Instance.IsDebugEnabled;
			}
		}

		public static bool IsLogEnabled(ATLogLevel a_logLevel)
		{
			return Instance.IsLogEnabled(a_logLevel);
		}

		public static void LOG_DEBUG(string a_source, string a_msg, params object[] a_msgArgs)
		{
			Instance.LOG_DEBUG(a_source, a_msg, a_msgArgs);
		}

        public static void LOG_DEBUG(string a_source, string a_msg)
        {
            // Passes a null argument array rather than an empty one; the other message-only
            // overloads do the same, except the LOG_DEBUGHIGH one.
            Instance.LOG_DEBUG(a_source, a_msg, null);
        }

		public static void LOG_INFO(string a_source, string a_msgResId, params object[] a_msgArgs)
		{
			Instance.LOG_INFO(a_source, a_msgResId, a_msgArgs);
		}

        public static void LOG_INFO(string a_source, string a_msgResId)
        {
            Instance.LOG_INFO(a_source, a_msgResId, null);
        }

		public static void LOG_DEBUGHIGH(string a_source, string a_msg, params object[] a_msgArgs)
		{
			Instance.LOG_DEBUGHIGH(a_source, a_msg, a_msgArgs);
		}

        public static void LOG_DEBUGHIGH(string a_source, string a_msg)
        {
            Instance.LOG_DEBUGHIGH(a_source, a_msg);
        }

        public static void LOG_DEBUGHIGH(Func<string> a_source, Func<string> a_msg)
        {
            // Both delegates are invoked only when DEBUGHIGH is enabled on InstanceEx, so the
            // source and message strings are not built otherwise.
            if (InstanceEx.IsLogEnabled(ATLogLevel.DEBUGHIGH))
            {
                InstanceEx.LOG_DEBUGHIGH(a_source.Invoke(), a_msg.Invoke());
            }
        }

		public static void LOG_ERROR(string a_source, string a_msgResId, params object[] a_msgArgs)
		{
			Instance.LOG_ERROR(a_source, a_msgResId, a_msgArgs);
		}

        public static void LOG_ERROR(string a_source, string a_msgResId)
        {
            Instance.LOG_ERROR(a_source, a_msgResId, null);
        }

		public static void LOG_ALERT(string a_source, string a_msgResId, params object[] a_msgArgs)
		{
            Instance.LOG_ALERT(a_source, a_msgResId, a_msgArgs);
		}

        public static void LOG_ALERT(string a_source, string a_msgResId)
        {
            Instance.LOG_ALERT(a_source, a_msgResId, null);
        }

		public static void LOG_WARNING(string a_source, string a_msgResId, params object[] a_msgArgs)
		{
			Instance.LOG_WARNING(a_source, a_msgResId, a_msgArgs);
		}

        public static void LOG_WARNING(string a_source, string a_msgResId)
        {
            Instance.LOG_WARNING(a_source, a_msgResId, null);
        }

        public static void LogProcessLicenseRequests(
            Func<string> getLogSource,
            IReadOnlyList<ATLicenseUserConfigRequestData> allocateRequests,
            IReadOnlyList<ATLicenseUserConfigRequestData> releaseRequests)
        {
            if (!InstanceEx.IsLogEnabled(ATLogLevel.DEBUGHIGH))
            {
                return;
            }

            var logSource = getLogSource.Invoke();

            // Allocate requests are logged before release requests, each list under its own
            // banner. An empty list writes nothing.
            LogRequests(logSource, allocateRequests, () => CreateLogMsgStringBuilder("Allocate requests:"));
            LogRequests(logSource, releaseRequests, () => CreateLogMsgStringBuilder("Release requests:"));
        }

        private static void LogRequests(
            string logSource,
            IEnumerable<ATLicenseUserConfigRequestData> requests,
            Func<StringBuilder> createMsgStringBuilder)
        {
            var message = createMsgStringBuilder.Invoke();
            var pageCounter = 0;

            // Paging trace: 25 requests give messages of 10, 10 and 5. The writes happen at the
            // 11th and 21st items, when the counter has reached 10, and after the loop for the
            // rest. Exactly 10 requests give one message, written after the loop.
            foreach (var requestData in requests)
            {
                if (AreRequestsForOneLogMsgProcessed(pageCounter))
                {
                    // The counter is reset before the current request is appended, so that request
                    // starts the new page. A fresh banner builder comes from the factory delegate,
                    // so each message gets its own header.
                    pageCounter = 0;

                    WriteLogMsg(logSource, message);
                    message = createMsgStringBuilder.Invoke();
                }

                var requestLogMessage = CreateLogMessageForOneRequest(requestData);
                message.AppendLine(requestLogMessage);

                pageCounter++;
            }

            if (ExistsNotWrittenLogMsgs(pageCounter))
            {
                WriteLogMsg(logSource, message);
            }
        }

        private static bool AreRequestsForOneLogMsgProcessed(int pageCounter)
        {
            const int MAX_REQUESTS_PER_LOG_MESSAGE = 10;

            return pageCounter >= MAX_REQUESTS_PER_LOG_MESSAGE;
        }

        private static void WriteLogMsg(string logSource, StringBuilder message)
        {
            InstanceEx.LOG_DEBUGHIGH(logSource, message.ToString());
        }

        /// <summary>
        /// Each request becomes three labelled lines (branch, user, timestamp), one line per
        /// product code with its name from ATProductCode.GetName, and a dashed separator. Because
        /// the block already ends in a newline, AppendLine in LogRequests adds a blank line between
        /// requests.
        /// </summary>
        private static string CreateLogMessageForOneRequest(ATLicenseUserConfigRequestData requestData)
        {
            var sb = new StringBuilder();

            sb.AppendFormat("BranchId: '{0}'", requestData.BranchId);
            sb.AppendLine();
            sb.AppendFormat("UserId: '{0}'", requestData.UserId);
            sb.AppendLine();
            sb.AppendFormat("UserTimeStamp: '{0}'", requestData.UserTimeStamp);
            sb.AppendLine();

            foreach (var code in requestData.ProductCodes)
            {
                sb.AppendFormat("Code: '{0}' - Name: '{1}'", code, ATProductCode.GetName(code));
                sb.AppendLine();
            }

            sb.AppendLine("----------------");

            return sb.ToString();
        }

        private static StringBuilder CreateLogMsgStringBuilder(string prefix)
        {
            var sb = new StringBuilder();
            
            sb.AppendLine("##################");
            sb.AppendLine(prefix);
            sb.AppendLine("##################");

            return sb;
        }

        private static bool ExistsNotWrittenLogMsgs(int pageCounter)
        {
            return pageCounter > 0;
        }

        public static void LogAllocateLicenseResult(
            Func<string> getLogSource,
            AllocateLicenseResult allocateLicenseResult)
        {
            if (!InstanceEx.IsLogEnabled(ATLogLevel.DEBUGHIGH))
            {
                return;
            }

            // Invoked only after the DEBUGHIGH check, as in LogProcessLicenseRequests. Allocated
            // entries are then logged before not-allocated ones, each paged the same way.
            var logSource = getLogSource.Invoke();

            LogRequests(logSource, allocateLicenseResult.Allocated, () => CreateLogMsgStringBuilder("Allocated licenses:"));
            LogRequests(logSource, allocateLicenseResult.NotAllocated, () => CreateLogMsgStringBuilder("Not allocated licenses:"));
        }

        #endregion

    }
}
