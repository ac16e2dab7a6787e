/*
 * Checks how TaskExecutor tracks tasks it runs. ExecuteAsync should hand back the work's result
 * and leave nothing listed, CancelTask should act by id, CancelAllTasks should end the rest, and a
 * second run with a duplicate id should not displace the first. Each test waits on the tasks'
 * Started signals before acting, so listing and canceling see work that is already inside
 * ExecuteInternalAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TaskMgr.Tests
{
    public class TaskExecutorTests
    {
        private static readonly TimeSpan Bound = TestTask.Bound;

        [Fact]
        public async Task ExecuteAsyncReturnsResultAndRefusesNull()
        {
            var executor = new TaskExecutor();
            var task = new TestTask(async (t, token) =>
            {
                await Task.Yield();
                return 9;
            });

            // The running list is expected to be empty as soon as the awaited run returns, so a
            // finished task must leave the list before ExecuteAsync completes.
            Assert.Equal(9, await executor.ExecuteAsync<TestTask, int>(task).WaitAsync(Bound));
            Assert.Empty(executor.GetRunningTasks());
            await Assert.ThrowsAsync<ArgumentNullException>(() => executor.ExecuteAsync<TestTask, int>(null));
        }

        [Fact]
        public async Task RunningTasksAreListedAndCanceledByIdOrAll()
        {
            var executor = new TaskExecutor();
            var first = TestTask.Blocking();
            var second = TestTask.Blocking();
            var third = TestTask.Blocking();
            var runs = new[] { first, second, third }.Select(t => executor.ExecuteAsync<TestTask, int>(t)).ToArray();
            // Without this wait a task could still be starting when GetRunningTasks is read, and
            // the set comparison would miss it.
            await Task.WhenAll(first.Started.Task, second.Started.Task, third.Started.Task).WaitAsync(Bound);

            Assert.True(executor.GetRunningTasks().ToHashSet().SetEquals(new[] { first, second, third }));
            Assert.False(executor.CancelTask("unknown"));
            // An id that is simply not listed returns false, but an empty id is an argument error
            // that throws.
            Assert.Throws<ArgumentException>(() => executor.CancelTask(""));
            Assert.True(executor.CancelTask(first.Id));
            // A task that has been canceled by id is no longer cancelable under that id, so the
            // second call reports false.
            Assert.False(executor.CancelTask(first.Id));
            await runs[0].WaitAsync(Bound);
            Assert.Equal(TaskExecutionStatus.Canceled, first.Status);
            // Canceling by id touches only the matching task, and the other two keep running.
            Assert.Equal(TaskExecutionStatus.Running, second.Status);

            executor.CancelAllTasks();
            await Task.WhenAll(runs).WaitAsync(Bound);

            Assert.Equal(TaskExecutionStatus.Canceled, second.Status);
            Assert.Equal(TaskExecutionStatus.Canceled, third.Status);
            Assert.Empty(executor.GetRunningTasks());
        }

        [Fact]
        public async Task SecondRunWithSameIdLeavesFirstListedAndCancelable()
        {
            var executor = new TaskExecutor();
            var first = TestTask.Blocking(id: "same");
            var second = TestTask.Blocking(id: "same");
            var firstRun = executor.ExecuteAsync<TestTask, int>(first);
            var secondRun = executor.ExecuteAsync<TestTask, int>(second);
            await Task.WhenAll(first.Started.Task, second.Started.Task).WaitAsync(Bound);

            // The second task is canceled through its own Cancel rather than through the executor.
            Assert.True(second.Cancel());
            await secondRun.WaitAsync(Bound);

            // The entry for id "same" still points to the first task after the second one ends, so
            // the first can still be canceled by that id.
            Assert.Equal(new object[] { first }, executor.GetRunningTasks());
            Assert.True(executor.CancelTask("same"));
            await firstRun.WaitAsync(Bound);
            Assert.Equal(TaskExecutionStatus.Canceled, first.Status);
        }
    }
}
