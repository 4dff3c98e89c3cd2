using System;
using System.Collections.Generic;

namespace OBVATO.Cat.Clients.CatCli.Output
{
    // Describes the full exception cause chain for the CLI, printing each message exactly once.
    // A wrapper exception often includes its inner exception's text in its own message, so naively
    // walking InnerException would double-print; a message already contained in the previous one is skipped.
    public static class ErrorChain
    {
        /// <summary>
        /// Returns the messages joined by newlines, outermost first. The first non-empty message is
        /// always kept.
        /// </summary>
        public static string Describe(Exception exception)
        {
            var lines = new List<string>();
            string last = "";
            Exception? current = exception;
            while (current != null)
            {
                string message = (current.Message ?? "").Trim();
                if (message.Length > 0)
                {
                    // Ordinal containment: for "Load failed: file missing" followed by "file
                    // missing", the inner message is dropped.
                    bool redundant = last.Length > 0 && last.Contains(message, StringComparison.Ordinal);
                    if (lines.Count == 0 || !redundant)
                    {
                        lines.Add(message);
                    }
                }
                // Only the immediately previous non-empty message is compared, so a repeat that is
                // further up the chain still prints.
                if (message.Length > 0) last = message;
                current = current.InnerException;
            }
            return string.Join(Environment.NewLine, lines);
        }
    }
}
