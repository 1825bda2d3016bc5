/*
 * Collects error-severity reports into one newline-separated message and ignores other severities;
 * DocumentPanel throws that message when HasError is true after loading.
 */
using System;
using Modest.Modularity;

namespace Modest.Executables.Mime
{
    internal sealed class InlineErrorHandler : IErrorHandler
    {
        private string message = string.Empty;

        public void Add(IError error)
        {
            // The separator goes only between entries, so two errors give the first text, a
            // newline, then the second, with no leading newline.
            if(error.Severity == Severity.Error) { this.message += (this.message.Length == 0 ? string.Empty : Environment.NewLine) + error.ToString(); }
        }

        public string Message
        {
            get { return this.message; }
        }

        public bool HasError
        {
            get { return this.message.Length != 0; }
        }
    }
}
