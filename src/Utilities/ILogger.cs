/*
 * Declares the logging contract TextLogger implements, with single-member category and severity
 * enums.
 */
using System;

namespace Utilities
{
    public enum Category
    {
        SoftwareError
    }

    public enum Severity
    {
        Fatal
    }

    public interface ILogger
    {
        void Write(string message, Category category, Severity severity);
    }
}
