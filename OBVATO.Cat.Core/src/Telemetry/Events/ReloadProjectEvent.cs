namespace OBVATO.Cat.Core.Telemetry.Events
{
    /// <summary>
    /// Fired when a project is reloaded. Carries a snapshot of the project.
    /// </summary>
    internal class ReloadProjectEvent : ProjectSnapshottingEvent
    {
        /// <summary>
        /// Distinguishes reload from save, since both carry the same snapshot shape.
        /// </summary>
        public override string EventCode => "reload_project";
    }
}
