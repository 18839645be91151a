using System;
using System.IO;

namespace Utilities
{
    /// <summary>
    /// Appends one line a message to a text file: time, severity, category and message.
    /// </summary>
    public class TextLogger : ILogger
    {
        #region Private Members
        private string m_logFile = null;
        #endregion

        #region Constructor
        public TextLogger(string logFile)
        {
            m_logFile = logFile;
        }
        #endregion

        #region ILogger Members
        public void Write(string message, Category category, Severity severity)
        {
            File.AppendAllText(m_logFile, String.Format(UtilitiesResource.LogLine, DateTime.Now, severity, category, message.ReplaceLineEndings(" ")) + Environment.NewLine);
        }
        #endregion
    }
}
