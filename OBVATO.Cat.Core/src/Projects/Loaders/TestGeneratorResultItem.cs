/*
 * Per-template generation record: StartedOn is set at construction, while FinishedOn,
 * NumberOfTests and Exception stay null until the generator fills them.
 */
namespace OBVATO.Cat.Core.Projects.Loaders;

public class TestGeneratorResultItem
{
    public TestGeneratorResultItem(Guid templateID)
    {
        TemplateID = templateID;
        StartedOn = DateTime.Now;
    }

    public Guid TemplateID { get; set; }
    public DateTime StartedOn { get; set; }
    public DateTime? FinishedOn { get; set; }
    public long? NumberOfTests { get; set; }
    public Exception? Exception { get; set; }
}
