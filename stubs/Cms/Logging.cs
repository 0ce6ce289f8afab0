/*
 * Stand-in for the host CMS's logging API, written from this project's callers; not the real host.
 * Writes to the console.
 */
using System;

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Debug(string message);
        void Warning(string message);
        void Error(string message, Exception? exception = null);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new ConsoleLogger(type.Name);

        private class ConsoleLogger(string name) : ILogger
        {
            public void Debug(string message) => Console.WriteLine($"debug {name}: {message}");
            public void Warning(string message) => Console.WriteLine($"warning {name}: {message}");
            public void Error(string message, Exception? exception = null) => Console.WriteLine($"error {name}: {message} {exception}");
        }
    }
}
