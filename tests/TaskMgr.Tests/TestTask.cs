using System;
using System.Threading;
using System.Threading.Tasks;

namespace TaskMgr.Tests
{
    /// <summary>
    /// The tests' own TaskBase subclass: the work is a delegate, and Started is set once
    /// ExecuteInternalAsync has been entered.
    /// </summary>
    internal sealed class TestTask : TaskBase<int>
    {
        private readonly Func<TestTask, CancellationToken, Task<int>> _work;
        private readonly int? _timeoutFallback;

        public TestTask(Func<TestTask, CancellationToken, Task<int>> work, TimeSpan? timeout = null, int? timeoutFallback = null, string id = null)
            : base(id ?? Guid.NewGuid().ToString(), "test", timeout)
        {
            _work = work;
            _timeoutFallback = timeoutFallback;
        }

        /// <summary>
        /// A generous bound for anything the tests await, so a broken job fails instead of hanging.
        /// </summary>
        public static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

        public TaskCompletionSource Started { get; } = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Work that only ends through its token.
        /// </summary>
        public static TestTask Blocking(TimeSpan? timeout = null, int? timeoutFallback = null, string id = null) =>
            new TestTask(async (task, token) =>
            {
                await Task.Delay(Timeout.Infinite, token);
                return 0;
            }, timeout, timeoutFallback, id);

        public void Report(int progress) => ReportProgress(progress);

        public Task CheckPause(CancellationToken token) => CheckPauseAsync(token);

        protected override Task<int> ExecuteInternalAsync(CancellationToken cancellationToken)
        {
            Started.TrySetResult();
            return _work(this, cancellationToken);
        }

        protected override async Task<int> HandleTimeout(TimeSpan timeout)
        {
            var result = await base.HandleTimeout(timeout);
            return _timeoutFallback ?? result;
        }
    }
}
