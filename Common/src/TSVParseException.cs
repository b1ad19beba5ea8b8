/*
 * Exception for a TSV line with the wrong cell count; it keeps the offending line text.
 */
using System;

namespace Common
{
    public class TSVParseException : Exception
    {
        public TSVParseException(string message, string line)
            : base(message)
        {
            Line = line;
        }

        public string Line { get; protected set; }
    }
}
