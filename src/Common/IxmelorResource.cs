using System;

namespace Zensaro.Core.Common
{
    /// <summary>
    /// Keys and formats shared by the components that log.
    /// </summary>
    public static class IxmelorResource
    {
        /// <summary>
        /// The key under which the caller registers the text logger in DIContainer.
        /// </summary>
        public const string TextLoggerKey = "TextLogger";

        /// <summary>
        /// {0} method name, {1} message, {2} source, {3} stack trace.
        /// </summary>
        public const string LogFormat = "{0}: {1} (source: {2}) {3}";
    }
}
