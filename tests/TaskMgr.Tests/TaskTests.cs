/*
 * Runs TaskBase through TestTask and checks how each run ends: Completed, Failed, Timeout or
 * Canceled, with Result, Exception, Progress and times to match. It also checks that SetResult,
 * SetException, Cancel, Pause, Resume and a repeated ExecuteAsync work only in the states that
 * allow them. Blocking work ends only through its token. Gated work waits until the test completes
 * a gate, so the test decides when the work moves on. Awaiting Started before acting ensures the
 * run is Running, and every await is bounded.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TaskMgr.Tests
{
    public class TaskTests
    {
        private static readonly TimeSpan Bound = TestTask.Bound;

        /// <summary>
        /// The token still ends the wait, so Cancel, the caller's token or a timeout can interrupt
        /// work that is held at the gate.
        /// </summary>
        private static Task<int> Gated(TaskCompletionSource<int> gate, CancellationToken token) => gate.Task.WaitAsync(token);

        /// <summary>
        /// Continuations run asynchronously, so the work does not resume inline inside the test's
        /// SetResult call, and the test thread goes on first.
        /// </summary>
        private static TaskCompletionSource<int> NewGate() => new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

        [Fact]
        public async Task RunEndsCompletedWithResultAndProgress()
        {
            var task = new TestTask(async (t, token) =>
            {
                await Task.Yield();
                t.Report(100);
                return 42;
            });

            await task.ExecuteAsync().WaitAsync(Bound);

            Assert.Equal(TaskExecutionStatus.Completed, task.Status);
            Assert.Equal(42, task.Result);
            Assert.True(task.IsEnded);
            Assert.Equal(100, task.Progress);
            Assert.NotNull(task.StartTime);
            Assert.NotNull(task.EndTime);
            Assert.Null(task.Exception);
        }

        [Fact]
        public async Task SetResultCompletesRunningTaskOnce()
        {
            var task = TestTask.Blocking();
            var run = task.ExecuteAsync();
            await task.Started.Task.WaitAsync(Bound);

            Assert.True(task.SetResult(5));
            // The first SetResult has already ended the run, so the second is refused and Result
            // stays 5.
            Assert.False(task.SetResult(6));
            await run.WaitAsync(Bound);

            Assert.Equal(TaskExecutionStatus.Completed, task.Status);
            Assert.Equal(5, task.Result);
        }

        [Fact]
        public async Task ThrownExceptionEndsFailedWithoutRethrow()
        {
            var error = new InvalidOperationException("boom");
            var task = new TestTask(async (t, token) =>
            {
                await Task.Yield();
                throw error;
            });

            // A throw from the work does not escape the awaited run. It is recorded as the same
            // exception object, with status Failed.
            await task.ExecuteAsync().WaitAsync(Bound);

            Assert.Equal(TaskExecutionStatus.Failed, task.Status);
            Assert.Same(error, task.Exception);
        }

        [Fact]
        public async Task SetExceptionFailsRunningTaskAndRefusesNull()
        {
            var task = TestTask.Blocking();
            var run = task.ExecuteAsync();
            await task.Started.Task.WaitAsync(Bound);
            var error = new ApplicationException("outside");

            // A null exception is refused by returning false rather than by throwing, and the run
            // stays Running.
            Assert.False(task.SetException(null));
            Assert.Equal(TaskExecutionStatus.Running, task.Status);
            Assert.True(task.SetException(error));
            await run.WaitAsync(Bound);

            Assert.Equal(TaskExecutionStatus.Failed, task.Status);
            Assert.Same(error, task.Exception);
        }

        [Fact]
        public async Task TimeoutEndsTimeoutAndOverrideSuppliesFallback()
        {
            var plain = TestTask.Blocking(TimeSpan.FromMilliseconds(100));
            // The timeout is 100 ms against work that never ends alone, so both runs must time
            // out. The plain one keeps the base result of 0, while the override replaces it with
            // -1.
            var withFallback = TestTask.Blocking(TimeSpan.FromMilliseconds(100), timeoutFallback: -1);

            await Task.WhenAll(plain.ExecuteAsync(), withFallback.ExecuteAsync()).WaitAsync(Bound);

            Assert.Equal(TaskExecutionStatus.Timeout, plain.Status);
            Assert.IsType<TimeoutException>(plain.Exception);
            Assert.Equal(0, plain.Result);
            Assert.Equal(TaskExecutionStatus.Timeout, withFallback.Status);
            Assert.Equal(-1, withFallback.Result);
        }

        [Fact]
        public async Task CancelEndsRunningTaskCanceled()
        {
            var task = TestTask.Blocking();
            // Cancel before any run returns false, because there is no running work to cancel.
            Assert.False(task.Cancel());

            var run = task.ExecuteAsync();
            await task.Started.Task.WaitAsync(Bound);
            Assert.True(task.Cancel());
            await run.WaitAsync(Bound);

            Assert.Equal(TaskExecutionStatus.Canceled, task.Status);
            Assert.False(task.Cancel());
        }

        [Fact]
        public async Task CallerTokenEndsTaskCanceled()
        {
            var task = TestTask.Blocking();
            using var cts = new CancellationTokenSource();

            // Canceling the caller's token ends the run as Canceled, the same as Cancel, not as
            // Failed.
            var run = task.ExecuteAsync(cts.Token);
            await task.Started.Task.WaitAsync(Bound);
            cts.Cancel();
            await run.WaitAsync(Bound);

            Assert.Equal(TaskExecutionStatus.Canceled, task.Status);
        }

        [Fact]
        public async Task PauseHoldsWorkAtCheckPauseUntilResume()
        {
            var gate = NewGate();
            var atCheck = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = new TestTask(async (t, token) =>
            {
                var value = await Gated(gate, token);
                // The pending CheckPause task is handed to the test before it is awaited, so the
                // test can see that it is held.
                var check = t.CheckPause(token);
                atCheck.SetResult(check);
                await check;
                return value;
            });
            var run = task.ExecuteAsync();
            await task.Started.Task.WaitAsync(Bound);

            // Resume is refused while Running. Pause succeeds once, and while Paused a second
            // Pause and SetResult are both refused.
            Assert.False(task.Resume());
            Assert.True(task.Pause());
            Assert.False(task.Pause());
            Assert.Equal(TaskExecutionStatus.Paused, task.Status);
            Assert.False(task.SetResult(1));

            gate.SetResult(7);
            var held = await atCheck.Task.WaitAsync(Bound);
            // The gate was released while the task was paused, so an unfinished check shows that
            // the pause holds the work at CheckPause.
            Assert.False(held.IsCompleted);

            // Once resumed, the check completes and the run ends with the gate's value, 7.
            Assert.True(task.Resume());
            await run.WaitAsync(Bound);

            Assert.Equal(TaskExecutionStatus.Completed, task.Status);
            Assert.Equal(7, task.Result);
        }

        [Fact]
        public async Task ProgressIsClampedAndEventsRaisedOncePerChange()
        {
            var progress = new ConcurrentQueue<int>();
            var statuses = new ConcurrentQueue<(TaskExecutionStatus, TaskExecutionStatus)>();
            // Events may arrive on other threads after the run ends, so the test waits for exactly
            // three progress events and two status events.
            using var threeProgress = new CountdownEvent(3);
            using var twoStatuses = new CountdownEvent(2);
            var task = new TestTask(async (t, token) =>
            {
                await Task.Yield();
                // Progress is clamped to 0 to 100, and only changes raise events. Traced from 0:
                // 150 becomes 100 (event), 40 (event), 40 again (none), and -5 becomes 0 (event).
                // That gives three events and a final Progress of 0.
                t.Report(150);
                t.Report(40);
                t.Report(40);
                t.Report(-5);
                return 1;
            });
            task.ProgressChanged += (s, e) =>
            {
                progress.Enqueue(e.ProgressPercentage);
                threeProgress.Signal();
            };
            task.StatusChanged += (s, e) =>
            {
                statuses.Enqueue((e.OldStatus, e.NewStatus));
                twoStatuses.Signal();
            };

            await task.ExecuteAsync().WaitAsync(Bound);

            Assert.True(threeProgress.Wait(Bound));
            Assert.True(twoStatuses.Wait(Bound));
            // The events are sorted before comparing, because their delivery order across threads
            // is not fixed.
            Assert.Equal(new[] { 0, 40, 100 }, progress.OrderBy(p => p));
            Assert.Equal(0, task.Progress);
            Assert.Equal(
                new[] { (TaskExecutionStatus.None, TaskExecutionStatus.Running), (TaskExecutionStatus.Running, TaskExecutionStatus.Completed) },
                statuses.OrderBy(s => s.Item1));
        }

        [Fact]
        public async Task RunningOrPausedTaskRefusesSecondRunAndEndedTaskRunsAgain()
        {
            var gate = NewGate();
            var runs = 0;
            var task = new TestTask(async (t, token) =>
            {
                // The counter numbers each run. Run 1 waits at the gate, run 2 waits until its
                // token is canceled, and run 3 returns 3 at once.
                var run = Interlocked.Increment(ref runs);
                if (run == 2)
                {
                    await Task.Delay(Timeout.Infinite, token);
                }
                await t.CheckPause(token);
                return run == 1 ? await Gated(gate, token) : run;
            });
            var first = task.ExecuteAsync();
            await task.Started.Task.WaitAsync(Bound);

            // A second ExecuteAsync while Running is refused, and so is one while Paused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => task.ExecuteAsync());
            // The work finishes while paused, without reaching CheckPauseAsync again.
            Assert.True(task.Pause());
            await Assert.ThrowsAsync<InvalidOperationException>(() => task.ExecuteAsync());
            gate.SetResult(1);
            await first.WaitAsync(Bound);
            // A run whose work returns while the task is Paused still ends Completed with that
            // work's result.
            Assert.Equal(TaskExecutionStatus.Completed, task.Status);
            Assert.Equal(1, task.Result);

            // Cancelled while paused: the next run is not held at CheckPauseAsync.
            var second = task.ExecuteAsync();
            // Started was already set by run 1, so nothing waits for run 2 here. Pause is expected
            // to succeed right after ExecuteAsync returns, and Cancel succeeds from Paused.
            Assert.True(task.Pause());
            Assert.True(task.Cancel());
            await second.WaitAsync(Bound);
            await task.ExecuteAsync().WaitAsync(Bound);
            Assert.Equal(TaskExecutionStatus.Completed, task.Status);
            // A result of 3 shows this was the counter's third run, and that it went through
            // CheckPause without being held.
            Assert.Equal(3, task.Result);
        }
    }
}
