using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CyleNia.MiscSupport;
using System.Linq;
using Newtonsoft.Json;

namespace CyleNia.Logging
{
    /// <summary>
    /// Log item metric details
    /// </summary>
    class LogItemMetric
    {
        /// <summary>
        /// Counter
        /// </summary>
        internal int Counter { get; set; }

        /// <summary>
        /// Last datetime
        /// </summary>
        internal DateTime Last { get; set; }
    }

    /// <summary>
    /// Log message details
    /// </summary>
    [JsonObject]
    class LogHeader
    {
        /// <summary>
        /// Connection type
        /// </summary>
        [JsonProperty]
        internal string connectionType { get; set; }

        /// <summary>
        /// User name
        /// </summary>
        [JsonProperty]
        internal string userName { get; set; }

        /// <summary>
        /// Broker details
        /// </summary>
        [JsonProperty]
        internal string broker { get; set; }

        /// <summary>
        /// Application version
        /// </summary>
        [JsonProperty]
        internal string version { get; set; }

        /// <summary>
        /// Session identifier
        /// </summary>
        [JsonProperty]
        internal string sessionId { get; set; }

        /// <summary>
        /// Method location where the log is coming from
        /// </summary>
        [JsonProperty]
        internal string location { get; set; }

        /// <summary>
        /// Log message
        /// </summary>
        [JsonProperty]
        internal string message { get; set; }

        /// <summary>
        /// Related data otherwise NULL
        /// </summary>
        [JsonProperty]
        internal object data { get; set; }
    }

    /// <summary>
    /// Handles logging into .log
    /// </summary>
    public static class TILogger
    {
        #region Private Member Variables

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// List of log item metrics
        /// </summary>
        private static Dictionary<string, LogItemMetric> _logItemMetrics = null;

        #endregion Private Member Variables

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        static TILogger()
        {
            // Configure logger
            XmlConfigurator.Configure();

            // Init log metric list
            _logItemMetrics = new Dictionary<string, LogItemMetric>();

            // This depends on the XML configuration defining an appender named
            // "RollingFileAppender" on the root logger. If it is missing, the cast gives null and
            // the configured file path is used unchanged.
            RollingFileAppender rollingFileAppender = ((LogManager.GetRepository() as Hierarchy).Root.GetAppender("RollingFileAppender") as RollingFileAppender);

            // Set location
            if (rollingFileAppender != null)
            {
                // This resolves to the Documents folder, for example
                // Documents\CyleNiaPro\Logs\log4net.log, even where that folder does not exist yet.
                var logsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), "CyleNiaPro", "Logs", "log4net.log");
                rollingFileAppender.File = logsFilePath;

                // log4net applies a changed File only after ActivateOptions, so without this call
                // the appender keeps writing to the path from the configuration.
                rollingFileAppender.ActivateOptions();
            }
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Logs the message as an error
        /// </summary>
        /// <param name="message">Message to be logged</param>
        /// <param name="exception">Exception to handle, if any</param>
        /// <param name="location">Class::MethodName where from the call has been done</param>
        /// <param name="broker">Broker name, if any</param>
        public static void Error(string message, Exception exception, string location = "", string broker = "", object data = null)
        {
            // Logging must never throw into the caller, so any failure, including one in building
            // the header, is dropped and nothing is logged.
            try
            {
                // The exception is passed to log4net separately, so its details appear beside the
                // JSON message and not inside it.
                _log.Error(GetLogHeader(location, broker, message, data), exception);
            }
            catch (Exception)
            {
                // Don't want to be in looped trap so not doing anything
            }
        }

        /// <summary>
        /// Logs the message as information
        /// </summary>
        /// <param name="message">Message to be logged</param>
        /// <param name="location">Class::MethodName where from the call has been done</param>
        /// <param name="broker">Broker name, if any</param>
        public static void Information(string message, string location = "", string broker = "", object data = null)
        {
            try
            {
                _log.Info(GetLogHeader(location, broker, message, data));
            }
            catch (Exception)
            {
                // Don't want to be in looped trap so not doing anything
            }
        }

        /// <summary>
        /// Logs the message as a warning
        /// </summary>
        /// <param name="message">Message to be logged</param>
        /// <param name="location">Class::MethodName where from the call has been done</param>
        /// <param name="broker">Broker name, if any</param>
        public static void Warning(string message, string location = "", string broker = "", object data = null)
        {
            try
            {
                _log.Warn(GetLogHeader(location, broker, message, data));
            }
            catch (Exception)
            {
                // Don't want to be in looped trap so not doing anything
            }
        }

        private static string GetLogHeader(string location, string broker, string message, object data = null)
        {
            if (string.IsNullOrEmpty(location))
            {
                // Skip 2 frames, this helper and the public Error/Information/Warning method, so
                // the reported location is whoever called that method. Calling this helper from
                // another depth would name the wrong method.
                StackFrame frame = new StackFrame(2, true);
                location = frame.GetMethod().DeclaringType.FullName + "::" + frame.GetMethod().Name;
            }

            // The key joins session, location, broker and message with commas, so each distinct
            // text gets its own counter. Messages that differ in every call, such as ones with
            // timestamps, add a new entry each time, and entries are never removed.
            string uniqueKeyOfMessageSentInTheSession = TelneMex.Id + "," + location + "," + broker + "," + message;

            // Log calls may come from several threads at once, so the dictionary is only touched
            // under its lock.
            lock (_logItemMetrics)
            {
                if (!_logItemMetrics.ContainsKey(uniqueKeyOfMessageSentInTheSession))
                {
                    _logItemMetrics.Add(uniqueKeyOfMessageSentInTheSession, new LogItemMetric());
                }

                // The count and time are kept only in memory and are not written into the JSON entry.
                _logItemMetrics[uniqueKeyOfMessageSentInTheSession].Counter++;
                _logItemMetrics[uniqueKeyOfMessageSentInTheSession].Last = DateTime.Now;
            }

            var logHeader = new LogHeader()
            {
                connectionType = TelneMex.ConnectionType,
                userName = TelneMex.UserName,
                version = TelneMex.ApplicationVersion,
                broker = broker,
                sessionId = TelneMex.Id,
                location = location,
                message = message,
                data = data,
            };

            // Only members marked JsonProperty are serialized, even though they are internal. The
            // entry holds the session fields, location, broker, message and data, and data stays
            // null when the caller passes none.
            return JsonConvert.SerializeObject(logHeader);
        }

        #endregion Public Methods
    }
}
