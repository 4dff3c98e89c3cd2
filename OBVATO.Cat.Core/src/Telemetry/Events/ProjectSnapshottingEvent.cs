using System.Linq;

namespace OBVATO.Cat.Core.Telemetry.Events
{
    /// <summary>
    /// Shared base for Save / Reload project events. Captures a snapshot of
    /// the project when loaded from it.
    /// </summary>
    public abstract class ProjectSnapshottingEvent : TelemetryEvent
    {
        /// <summary>
        /// Stays null until LoadFromProject runs, so an event emitted before loading carries no
        /// snapshot.
        /// </summary>
        public ProjectSnapshot Snapshot { get; set; }

        public virtual void LoadFromProject(OBVATO.Cat.Core.Projects.Project project)
        {
            // Each call replaces the previous snapshot rather than merging into it.
            Snapshot = ProjectSnapshotBuilder.Build(project);
        }
    }
}
