namespace OBVATO.Cat.Core.Telemetry.Events
{
    /// <summary>
    /// Fired when a project is saved. Carries a snapshot of the project.
    /// </summary>
    internal class SaveProjectEvent : ProjectSnapshottingEvent
    {
        /// <summary>
        /// Identifies this event separately from reload, which shares the same snapshot payload.
        /// </summary>
        public override string EventCode => "save_project";
    }
}
