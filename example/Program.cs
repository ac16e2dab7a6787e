using System;
using System.Threading;
using System.Threading.Tasks;
using TaskMgr;

var task = new SumTask();
task.ProgressChanged += (sender, e) => Console.WriteLine($"progress {e.ProgressPercentage}% {e.Message}");
// Events arrive on other threads, so the program waits for the one that ends the task.
var ended = new TaskCompletionSource();
task.StatusChanged += (sender, e) =>
{
    Console.WriteLine($"status {e.OldStatus} -> {e.NewStatus}");
    if (e.NewStatus != TaskExecutionStatus.Running)
    {
        ended.TrySetResult();
    }
};

var result = await new TaskExecutor().ExecuteAsync<SumTask, int>(task);
await ended.Task;
Console.WriteLine($"result {result}, final status {task.Status}");

/// <summary>
/// Adds 1 to 5 one step at a time, reporting progress after each step.
/// </summary>
internal sealed class SumTask : TaskBase<int>
{
    public SumTask() : base("sum", "Sum 1 to 5", TimeSpan.FromSeconds(10))
    {
    }

    protected override async Task<int> ExecuteInternalAsync(CancellationToken cancellationToken)
    {
        var sum = 0;
        for (var step = 1; step <= 5; step++)
        {
            await CheckPauseAsync(cancellationToken);
            await Task.Delay(100, cancellationToken);
            sum += step;
            ReportProgress(step * 20, $"added {step}");
        }
        return sum;
    }
}
