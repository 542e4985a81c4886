using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace EvtaNia.Services
{
    /// <summary>
    /// Implementation of ILogService that wraps log4net functionality
    /// </summary>
    public partial class Log4NetService : ILogService
    {
        private readonly string _name;
        private readonly ILog _log;

        /// <summary>
        /// Initializes a new instance of the Log4NetService class
        /// </summary>
        /// <param name="name">The name identifier for this logger instance</param>
        public Log4NetService(string name)
        {
            _name = name;
            // Every instance created with the same name shares one log4net logger and its
            // appenders.
            _log = LogManager.GetLogger(name);
        }

        /// <summary>
        /// Configures the log4net service using the embedded configuration file
        /// </summary>
        public void Configure()
        {
            // The resource name becomes "EvtaNia.log4net.config". If the resource is missing, the
            // stream is null and stream!.Length throws.
            string configFileFullName = $"{typeof(App).Namespace}.log4net.config";
            string config = string.Empty;

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(configFileFullName))
            {
                byte[] buffer = new byte[stream!.Length];
                stream.Read(buffer, 0, (int)(stream.Length));
                // The resource is decoded with Encoding.Default (the ANSI code page on .NET
                // Framework) and encoded back the same way before XmlConfigurator reads it.
                config = Encoding.Default.GetString(buffer);
            }

            XmlConfigurator.Configure(new MemoryStream(Encoding.Default.GetBytes(config)));
        }

        /// <summary>
        /// Logs an error message with exception details
        /// </summary>
        /// <param name="obj">The object to log</param>
        /// <param name="ex">The exception to log</param>
        public void Error(object obj, Exception ex)
        {
            // Every logging method forwards to the log4net logger, and the call does nothing when
            // _log is null.
            _log?.Error(obj, ex);
        }

        /// <summary>
        /// Logs an error message
        /// </summary>
        /// <param name="message">The error message</param>
        public void Error(string message)
        {
            _log?.Error(message);
        }

        /// <summary>
        /// Logs an informational message with exception details
        /// </summary>
        /// <param name="obj">The object to log</param>
        /// <param name="ex">The exception to log</param>
        public void Info(object obj, Exception ex)
        {
            _log?.Info(obj, ex);
        }

        /// <summary>
        /// Logs an informational message
        /// </summary>
        /// <param name="message">The informational message</param>
        public void Info(string message)
        {
            _log?.Info(message);
        }

        /// <summary>
        /// Logs a warning message with exception details
        /// </summary>
        /// <param name="obj">The object to log</param>
        /// <param name="ex">The exception to log</param>
        public void Warn(object obj, Exception ex)
        {
            _log?.Warn(obj, ex);
        }

        /// <summary>
        /// Logs a warning message
        /// </summary>
        /// <param name="message">The warning message</param>
        public void Warn(string message)
        {
            _log?.Warn(message);
        }

        /// <summary>
        /// Logs a debug message with exception details
        /// </summary>
        /// <param name="obj">The object to log</param>
        /// <param name="ex">The exception to log</param>
        public void Debug(object obj, Exception ex)
        {
            _log?.Debug(obj, ex);
        }

        /// <summary>
        /// Logs a debug message
        /// </summary>
        /// <param name="message">The debug message</param>
        public void Debug(string message)
        {
            _log?.Debug(message);
        }

        /// <summary>
        /// Gets the compressed version of the log file
        /// </summary>
        /// <returns>Byte array containing the compressed log file</returns>
        public byte[] GetCompressed()
        {
            // FileShare.ReadWrite lets the file be read while log4net still holds it open for
            // writing.
            using (var sourceStream = new FileStream(GetFileName(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var destinationStream = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray so that the gzip trailer is
                // written. Closing the MemoryStream along with it does not stop ToArray from
                // working.
                using (var gzipStream = new GZipStream(destinationStream, CompressionMode.Compress, false))
                using (var sourceReader = new BinaryReader(sourceStream))
                    while (sourceStream.Position < sourceStream.Length)
                    {
                        // Data is copied in blocks of up to 100000 bytes. For example, a
                        // 250000-byte log is written as 100000, 100000 and 50000.
                        byte[] bytes = sourceReader.ReadBytes(100000);
                        gzipStream.Write(bytes, 0, bytes.Length);
                    }
                return destinationStream.ToArray();
            }
        }
    }
}
