/*
 * Abstract base for every result output: it holds a logger and a public, initially empty worker
 * list, and declares the initialize, worker creation, completion and release steps; release does
 * nothing unless overridden.
 */
using Serilog;
using OBVATO.Cat.Core.Executors;

namespace OBVATO.Cat.Core.Outputs;

public abstract class Output
{
    protected readonly ILogger logger;
    public List<OutputWorker> OutputWorkers = [];
    public Output(ILogger logger)
    {
        this.logger = logger;
    }

    public abstract void Initialize();

    public abstract void CreateWorkers(int numberOfThreads, string projectName);

    public abstract void Complete(TestExecutionSummary summary);


    public virtual void Release()
    {
        //nothing by default
    }
}
