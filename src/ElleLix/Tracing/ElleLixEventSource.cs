using System;
using System.IO;

namespace ElleLix.Tracing
{
    /// <summary>
    /// The log of the service: trace messages go to System.Diagnostics.Trace, information and warnings to the
    /// console's output, errors to its error stream.
    /// </summary>
    public sealed class ElleLixEventSource
    {
        /// <summary>
        /// The log.
        /// </summary>
        public static readonly ElleLixEventSource Log = new ElleLixEventSource();

        private ElleLixEventSource()
        {
        }

        /// <summary>
        /// Writes a trace message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="details">Details, if any.</param>
        public void Trace(string message, string details = null)
        {
            System.Diagnostics.Trace.WriteLine(Format("Trace", message, details));
        }

        /// <summary>
        /// Writes an information message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="details">Details, if any.</param>
        public void Info(string message, string details = null)
        {
            Console.Out.WriteLine(Format("Info", message, details));
        }

        /// <summary>
        /// Writes a warning.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="details">Details, if any.</param>
        public void Warning(string message, string details = null)
        {
            Console.Out.WriteLine(Format("Warning", message, details));
        }

        /// <summary>
        /// Writes an error.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="details">Details, if any.</param>
        public void Error(string message, string details = null)
        {
            Console.Error.WriteLine(Format("Error", message, details));
        }

        private static string Format(string level, string message, string details)
        {
            string text = DateTime.UtcNow.ToString("o") + " " + level + ": " + message;
            return string.IsNullOrEmpty(details) ? text : text + " (" + details + ")";
        }
    }
}
