/*
 * Formats each console log entry as a coloured level tag and the category on one line, then the
 * message and any exception beneath it, with every line of those indented by six spaces. Console
 * logging selects this formatter by the name given to the base constructor.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;

namespace WPXEServer.Logging
{
    /// <summary>
    /// Console formatter that writes entries like the default one, without the event id.
    /// </summary>
    public sealed class NoEventIdConsoleFormatter : ConsoleFormatter
    {
        private const string Padding = "      ";
        private const string ResetColour = "\x1b[39m\x1b[22m\x1b[49m";

        public NoEventIdConsoleFormatter() : base("noeventid")
        {
        }

        public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider? scopeProvider, TextWriter textWriter)
        {
            var message = logEntry.Formatter(logEntry.State, logEntry.Exception);
            // An entry with no message text and no exception prints nothing, not even its header
            // line.
            if (string.IsNullOrEmpty(message) && logEntry.Exception == null)
            {
                return;
            }

            // Any level above Error falls to the crit tag, including LogLevel.None.
            var (level, colour) = logEntry.LogLevel switch
            {
                LogLevel.Trace => ("trce", "\x1b[37m\x1b[40m"),
                LogLevel.Debug => ("dbug", "\x1b[37m\x1b[40m"),
                LogLevel.Information => ("info", "\x1b[32m\x1b[40m"),
                LogLevel.Warning => ("warn", "\x1b[1m\x1b[33m\x1b[40m"),
                LogLevel.Error => ("fail", "\x1b[30m\x1b[41m"),
                _ => ("crit", "\x1b[1m\x1b[37m\x1b[41m")
            };

            textWriter.WriteLine($"{colour}{level}{ResetColour}: {logEntry.Category}");
            WritePadded(textWriter, message);
            if (logEntry.Exception != null)
            {
                WritePadded(textWriter, logEntry.Exception.ToString());
            }
        }

        private static void WritePadded(TextWriter textWriter, string text)
        {
            // The header is not indented, but each line of the message and the exception gets the
            // same six spaces, so a multi-line stack trace stays aligned. Only Environment.NewLine
            // breaks are padded.
            textWriter.WriteLine(Padding + text.Replace(Environment.NewLine, Environment.NewLine + Padding));
        }
    }
}
