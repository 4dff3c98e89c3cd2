/*
 * Carries the inputs of a test run: definitions, data sources, outputs, thread count, ID, name and
 * tag filters, and the session. The constructor starts every collection and tag list empty rather
 * than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Outputs;

namespace OBVATO.Cat.Core.Commands;

internal class ExecuteTestsCommandParameters : CatCommandParameters
{
    public ExecuteTestsCommandParameters(string projectName)
    {
        DataSources = Enumerable.Empty<DataSourceDefinition>();
        Tests = Enumerable.Empty<TestDefinition>();
        Outputs = Enumerable.Empty<OutputDefinition>();
        ProjectName = projectName;
        IncludeTags = Array.Empty<string>();
        ExcludeTags = Array.Empty<string>();
    }

    /// <summary>
    /// Requested count; the run lowers it to the plan's maximum when the plan caps threads.
    /// </summary>
    public int NumberOfThreads { get; init; }
    public IEnumerable<DataSourceDefinition> DataSources { get; init; }
    public IEnumerable<TestDefinition> Tests { get; init; }
    public IEnumerable<OutputDefinition> Outputs { get; init; }
    
    /// <summary>
    /// The project being executed. Used to derive the project snapshot for telemetry.
    /// </summary>
    public Projects.Project Project { get; init; } = default!;
    
    /// <summary>
    /// Null means no ID filter; telemetry then reports zero IDs.
    /// </summary>
    public IEnumerable<Guid>? FilterTestDefinitionIDs { get; set; }
    public string? FilterTestName { get; set; }
    public string ProjectName { get; set; }
    /// <summary>
    /// Must be set by the caller; the run takes its plan context, signed-in user and database from
    /// it.
    /// </summary>
    public ICatSession CatSession { get; init; } = default!;
    public IEnumerable<string> IncludeTags { get; internal set; }
    public IEnumerable<string> ExcludeTags { get; internal set; }
    public bool SkipAllOutputs { get; internal set; }
}
