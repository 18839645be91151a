using System;

namespace Utilities
{
    public static class UtilitiesResource
    {
        /// <summary>
        /// {0} the key.
        /// </summary>
        public const string NotRegistered = "Nothing is registered under the key '{0}'.";

        /// <summary>
        /// {0} time, {1} severity, {2} category, {3} message.
        /// </summary>
        public const string LogLine = "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}";
    }
}
