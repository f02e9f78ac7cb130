using System;

namespace DraleRel.shared.CrossCuttingConcerns
{
    /// <summary>
    /// Writes one line to the console for each message, with its level and the name of its source.
    /// </summary>
    internal class Logger
    {
        private readonly string m_source;

        public Logger(string source)
        {
            m_source = source;
        }

        public void Error(string message) => Write("ERROR", message);
        public void Warn(string message) => Write("WARN", message);
        public void Info(string message) => Write("INFO", message);
        public void Exception(Exception e) => Write("ERROR", e.ToString());

        private void Write(string level, string message)
        {
            Console.WriteLine($"[{level}] {m_source}: {message}");
        }
    }

    /// <summary>
    /// Base of the controllers: the namespace they serve and a logger named after them.
    /// </summary>
    internal abstract class LoggableBase<T>
    {
        protected readonly string m_nameSpace;
        protected Logger m_log;

        protected LoggableBase(string nameSpace)
        {
            m_nameSpace = nameSpace;
            m_log = InstanceManager.Environemnt[nameSpace].GetLogger<T>();
        }
    }
}
