/*
 * Stand-in for the host CMS's scheduled job API, written from this project's callers; not the real
 * host. The host finds a job by its attribute, runs Execute and may call Stop during a run.
 */
using System;

namespace EPiServer.PlugIn
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledPlugInAttribute : Attribute
    {
        public string GUID { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
    }
}

namespace EPiServer.Scheduler
{
    public abstract class ScheduledJobBase
    {
        public bool IsStoppable { get; protected set; }

        /// <summary>Raised with each status text the job reports while it runs.</summary>
        public event EventHandler<string>? StatusChanged;

        public abstract string Execute();

        public virtual void Stop()
        {
        }

        protected void OnStatusChanged(string statusMessage) => StatusChanged?.Invoke(this, statusMessage);
    }
}
