/*
 * Runs a subclass's work under a timeout while allowing outside cancellation and early completion.
 * ExecuteAsync races three things: the subclass's ExecuteInternalAsync, a delay for the timeout,
 * and a completion source that SetResult or SetException can finish from outside. Whichever
 * finishes first decides the result and the final status. Status changes all go through
 * ChangeStatus, which raises StatusChanged on the event task factory, so handlers run apart from
 * the task itself. Pause and Resume only flip a flag and a one-slot semaphore, so the work stops
 * only where the subclass awaits CheckPauseAsync.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace TaskMgr
{
    /// <summary>
    /// 任务基类
    /// </summary>
    /// <typeparam name="TResult">任务结果类型</typeparam>
    public abstract class TaskBase<TResult> : ITask<TResult>, IDisposable
    {
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly TimeSpan _timeout;
        /// <summary>
        /// Read without a lock by Status, IsEnded and the guards in the public methods. Written
        /// only inside ChangeStatus under _statusLock.
        /// </summary>
        private volatile TaskExecutionStatus _status;
        private Exception _exception;
        private int _progress;
        private bool _isPaused;
        /// <summary>
        /// Each run creates a new linked source and disposes it at the end of the run. Cancel and
        /// the race in ExecuteAsync use whichever source was set last.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// One slot. A count of 1 means the task is not paused. Pause takes the slot and Resume
        /// gives it back, so CheckPauseAsync blocks while the count is 0.
        /// </summary>
        private readonly SemaphoreSlim _pauseSemaphore = new SemaphoreSlim(1, 1);
        private readonly object _statusLock = new object();

        /// <summary>
        /// 任务ID
        /// </summary>
        public string Id { get; }
        
        /// <summary>
        /// 任务名称
        /// </summary>
        public string Name { get; }
        
        /// <summary>
        /// 任务执行结果
        /// </summary>
        public TResult Result => _result;
        
        /// <summary>
        /// 任务状态
        /// </summary>
        public TaskExecutionStatus Status => _status;
        
        /// <summary>
        /// 任务是否已经结束（完成/失败/取消）
        /// </summary>
        public bool IsEnded => _status != TaskExecutionStatus.Running 
                             && _status != TaskExecutionStatus.None 
                             && _status != TaskExecutionStatus.Paused;
        
        /// <summary>
        /// 任务执行过程中的异常
        /// </summary>
        public Exception Exception => _exception;
        
        /// <summary>
        /// 任务创建时间
        /// </summary>
        public DateTime CreatedTime { get; }
        
        /// <summary>
        /// 任务开始时间
        /// </summary>
        public DateTime? StartTime { get; private set; }
        
        /// <summary>
        /// 任务结束时间
        /// </summary>
        public DateTime? EndTime { get; private set; }
        
        /// <summary>
        /// 任务执行耗时
        /// </summary>
        public TimeSpan? Elapsed => _stopwatch.Elapsed;
        
        /// <summary>
        /// 任务进度（0-100）
        /// </summary>
        public int Progress => _progress;

        /// <summary>
        /// 任务进度变更事件
        /// </summary>
        public event EventHandler<TaskProgressEventArgs> ProgressChanged;
        
        /// <summary>
        /// 任务状态变更事件
        /// </summary>
        public event EventHandler<TaskStatusChangedEventArgs> StatusChanged;

        // 异步完成源，用于支持事件驱动的任务完成
        private TaskCompletionSource<TResult> _completionSource;
        // 任务结果
        private TResult _result;

        /// <summary>
        /// 初始化任务实例
        /// </summary>
        /// <param name="id">任务ID</param>
        /// <param name="name">任务名称</param>
        /// <param name="timeout">任务超时时间（可选），默认30秒</param>
        protected TaskBase(string id, string name, TimeSpan? timeout = null)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            // A null timeout becomes 30 seconds. Passing TimeSpan.FromMinutes(2) makes the timeout
            // delay in ExecuteAsync wait two minutes.
            _timeout = timeout ?? TimeSpan.FromSeconds(30);
            CreatedTime = DateTime.Now;
            
            // 创建使用LongRunning选项的任务工厂，用于异步触发事件
            _eventTaskFactory = new TaskFactory(TaskCreationOptions.LongRunning, TaskContinuationOptions.None);
        }

        /// <summary>
        /// 超时处理方法
        /// </summary>
        /// <param name="timeout">超时时间</param>
        /// <returns>默认返回值</returns>
        protected virtual async Task<TResult> HandleTimeout(TimeSpan timeout)
        {
            // Stores the exception so callers can read it from Exception after the Timeout status
            // is raised. An override that skips this leaves Exception null.
            _exception = new TimeoutException($"任务执行超时，超时时间：{timeout}");
            ChangeStatus(TaskExecutionStatus.Timeout, _exception.Message);
            
            // 返回默认值
            return await Task.FromResult(default(TResult));
        }

        /// <summary>
        /// 执行任务
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task ExecuteAsync(CancellationToken cancellationToken = default)
        {
            // A running or paused task is rejected; any other status starts a new run that resets
            // timing, the completion source and a pause left by a run that ended while paused.
            if (_status == TaskExecutionStatus.Running || _status == TaskExecutionStatus.Paused)
            {
                throw new InvalidOperationException("任务已在运行中");
            }

            // Gives the semaphore slot back so that CheckPauseAsync does not block at once in the
            // new run.
            if (_isPaused)
            {
                _isPaused = false;
                _pauseSemaphore.Release();
            }

            ChangeStatus(TaskExecutionStatus.Running);
            StartTime = DateTime.Now;
            // Restart also zeroes the elapsed time, so Elapsed covers only this run and not
            // earlier ones.
            _stopwatch.Restart();
            
            // 创建任务完成源
            _completionSource = new TaskCompletionSource<TResult>();

            using (_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                try
                {
                    // The delay shares the run's token. If the caller cancels, the delay ends as
                    // canceled, WhenAny returns it, and the cancellation branch below handles it
                    // instead of the timeout branch.
                    var timeoutTask = Task.Delay(_timeout, _cts.Token);
                    var taskExecutionTask = ExecuteInternalAsync(_cts.Token);
                    
                    // 创建一个任务来接收SetResult的结果
                    var completionTask = _completionSource.Task;
                    
                    // 等待任一任务完成
                    var completedTask = await Task.WhenAny(taskExecutionTask, timeoutTask, completionTask);

                    // Only a real expiry takes this branch. All other work must still be pending
                    // and no cancellation may be requested, so a canceled delay or a late timeout
                    // after completion never reports Timeout.
                    if (completedTask == timeoutTask && !taskExecutionTask.IsCompleted && !completionTask.IsCompleted && !_cts.IsCancellationRequested)
                    {
                        // Signals the subclass's token so that its work stops before HandleTimeout
                        // sets the Timeout status and the default result.
                        _cts.Cancel();
                        _result = await HandleTimeout(_timeout);
                        return;
                    }
                    
                    // Covers cancellation from the caller's token or from Cancel before any result
                    // arrived. If Cancel already set Canceled, ChangeStatus sees the same status
                    // and raises no second event.
                    if (_cts.IsCancellationRequested && !taskExecutionTask.IsCompleted && !completionTask.IsCompleted)
                    {
                        ChangeStatus(TaskExecutionStatus.Canceled, "任务被取消");
                        _result = default(TResult);
                        return;
                    }
                    
                    // 如果是completionTask完成了（通过SetResult）
                    if (completedTask == completionTask)
                    {
                        // SetResult or SetException already set the status, the EndTime and the
                        // stopwatch. Here the inner work is only told to stop, and its outcome is
                        // not awaited.
                        if (!_cts.IsCancellationRequested)
                        {
                            _cts.Cancel();  // 取消正在执行或等待的内部任务
                        }
                        
                        // 使用SetResult提供的结果
                        _result = await completionTask;
                        return;
                    }
                    
                    // The inner work finished first. Completion goes through SetResult so the
                    // stopwatch, EndTime and Completed status are set in one place; a task paused
                    // meanwhile is resumed first, since SetResult does nothing unless it is Running.
                    try
                    {
                        // 普通情况下，任务执行完毕
                        var taskResult = await taskExecutionTask;
                        // 保证Result属性有值
                        _result = taskResult;
                        
                        // 使用SetResult方式添加，确保事件能正确触发
                        if (!_completionSource.Task.IsCompleted) 
                        {
                            // Resume has no effect unless the status is Paused. It is needed
                            // because SetResult returns false in any status other than Running.
                            Resume();
                            // 将结果设置到CompletionSource
                            SetResult(taskResult);
                        }
                        // 不要在这里设置ChangeStatus(TaskExecutionStatus.Completed)
                        // 因为SetResult已经做了这部分
                    }
                    catch (OperationCanceledException)
                    {
                        // Reached when ExecuteInternalAsync itself throws after observing the
                        // token, for example while waiting in CheckPauseAsync.
                        ChangeStatus(TaskExecutionStatus.Canceled, "任务被取消");
                        _result = default(TResult);
                    }
                    catch (Exception ex)
                    {
                        _exception = ex;
                        ChangeStatus(TaskExecutionStatus.Failed, ex.Message);
                        _result = default(TResult);
                    }
                }
                finally
                {
                    // Runs on every path, including the early returns. It overwrites the EndTime
                    // that SetResult or SetException recorded with the time the run actually
                    // ended.
                    _stopwatch.Stop();
                    EndTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// 主动设置任务结果并完成任务（线程安全）
        /// </summary>
        /// <param name="result">任务结果</param>
        /// <returns>是否成功设置结果</returns>
        public bool SetResult(TResult result)
        {
            // A paused, finished or never-started task cannot be completed this way.
            if (_status != TaskExecutionStatus.Running)
            {
                return false;
            }
            
            // Copied to a local so that a new run replacing the field cannot swap the source
            // between the check and the TrySetResult call.
            var completionSource = _completionSource;
            if (completionSource == null || completionSource.Task.IsCompleted)
            {
                return false;
            }

            _result = result;
            // When two callers race, TrySetResult lets only one succeed. Only the winner stops the
            // stopwatch and raises Completed, and the loser gets false.
            var success = completionSource.TrySetResult(result);
            if (success)
            {
                _stopwatch.Stop();
                EndTime = DateTime.Now;
                ChangeStatus(TaskExecutionStatus.Completed);
            }
            return success;
        }

        /// <summary>
        /// 主动设置任务失败并完成任务（线程安全）
        /// </summary>
        /// <param name="exception">异常信息</param>
        /// <returns>是否成功设置异常</returns>
        public bool SetException(Exception exception)
        {
            // A null exception is rejected, so Failed always comes with a non-null Exception.
            if (_status != TaskExecutionStatus.Running || exception == null)
            {
                return false;
            }
            
            var completionSource = _completionSource;
            if (completionSource == null || completionSource.Task.IsCompleted)
            {
                return false;
            }

            _exception = exception;
            _result = default(TResult);
            // Finishing the source, not faulting it, is what wakes ExecuteAsync's WhenAny through
            // its completion branch. The default result stays in Result.
            var success = completionSource.TrySetResult(default(TResult));
            if (success)
            {
                _stopwatch.Stop();
                EndTime = DateTime.Now;
                ChangeStatus(TaskExecutionStatus.Failed, exception.Message);
            }
            return success;
        }

        /// <summary>
        /// 取消任务
        /// </summary>
        /// <returns>是否成功发送取消请求</returns>
        public virtual bool Cancel()
        {
            // Returns false for a task that never started and for any finished status. Only
            // Running or Paused tasks are canceled.
            if (IsEnded || _status == TaskExecutionStatus.None)
            {
                return false;
            }
            
            try
            {
                // The status is set here at once rather than waiting for ExecuteAsync to notice
                // the token. Its later attempt to set Canceled is then a no-op.
                _cts?.Cancel();
                if (_status == TaskExecutionStatus.Running || _status == TaskExecutionStatus.Paused)
                {
                    ChangeStatus(TaskExecutionStatus.Canceled, "任务被用户取消");
                }
                return true;
            }
            catch
            {
                // Any exception from signalling the source is reported as false instead of being
                // thrown to the caller.
                return false;
            }
        }
        
        /// <summary>
        /// 上报任务进度，子类执行过程中可以调用此方法
        /// </summary>
        /// <param name="progressPercentage">进度百分比（0-100）</param>
        /// <param name="message">进度消息</param>
        protected virtual void ReportProgress(int progressPercentage, string message = null)
        {
            // Values are clamped into range. For example, 150 becomes 100 and -5 becomes 0.
            progressPercentage = Math.Max(0, Math.Min(100, progressPercentage));
            // Repeating the same percentage raises no event, so a loop that reports 40 ten times
            // fires ProgressChanged once.
            if (_progress != progressPercentage)
            {
                _progress = progressPercentage;
                OnProgressChanged(new TaskProgressEventArgs(progressPercentage, message));
            }
        }
        
        /// <summary>
        /// 触发进度变更事件
        /// </summary>
        /// <param name="e">事件参数</param>
        protected virtual void OnProgressChanged(TaskProgressEventArgs e)
        {
            // Copying the delegate means an unsubscribe between the null check and the call cannot
            // leave a null handler.
            var handler = ProgressChanged;
            if (handler != null)
            {
                // 使用固定类型的任务工厂异步触发事件
                _eventTaskFactory.StartNew(() =>
                {
                    try
                    {
                        handler(this, e);
                    }
                    catch (Exception)
                    {
                        // 忽略事件处理程序中的异常
                    }
                });
            }
        }
        
        /// <summary>
        /// 更改任务状态，并触发状态变更事件
        /// </summary>
        /// <param name="newStatus">新状态</param>
        /// <param name="message">状态变更消息</param>
        protected virtual void ChangeStatus(TaskExecutionStatus newStatus, string message = null)
        {
            TaskExecutionStatus oldStatus;
            
            // Doing the check and the set under one lock means two threads making the same change
            // raise only one event. The event is raised after the lock is released.
            lock (_statusLock)
            {
                // Setting the current status again is a silent no-op. This is why several paths
                // can set Canceled without raising duplicate events.
                if (_status == newStatus)
                {
                    return;
                }
                
                oldStatus = _status;
                _status = newStatus;
            }
            
            OnStatusChanged(new TaskStatusChangedEventArgs(oldStatus, newStatus, message));
        }
        
        // 用于异步触发事件的任务工厂
        private readonly TaskFactory _eventTaskFactory;

        /// <summary>
        /// 触发状态变更事件
        /// </summary>
        /// <param name="e">事件参数</param>
        protected virtual void OnStatusChanged(TaskStatusChangedEventArgs e)
        {
            var handler = StatusChanged;
            if (handler != null)
            {
                // 使用固定类型的任务工厂异步触发事件
                _eventTaskFactory.StartNew(() =>
                {
                    try
                    {
                        handler(this, e);
                    }
                    catch (Exception)
                    {
                        // 忽略事件处理程序中的异常
                    }
                });
            }
        }
        
        /// <summary>
        /// 暂停任务
        /// </summary>
        /// <returns>是否成功暂停</returns>
        public virtual bool Pause()
        {
            // Only a Running task can pause. A task that is not started, finished or already
            // Paused is refused here, so an already Paused task gets false.
            if (_status != TaskExecutionStatus.Running)
            {
                return false;
            }
            
            // Returns true without changes when the flag was already set while the status is still
            // Running.
            if (_isPaused)
            {
                return true;
            }
            
            _isPaused = true;
            
            // 确保信号量处于非信号状态，以便后续等待
            _pauseSemaphore.Wait(0);
            
            ChangeStatus(TaskExecutionStatus.Paused);
            return true;
        }
        
        /// <summary>
        /// 恢复已暂停的任务
        /// </summary>
        /// <returns>是否成功恢复</returns>
        public virtual bool Resume()
        {
            // Returns false unless the task is Paused. This keeps the call harmless when
            // ExecuteAsync calls it after normal completion.
            if (_status != TaskExecutionStatus.Paused)
            {
                return false;
            }
            
            if (!_isPaused)
            {
                return true;
            }
            
            _isPaused = false;
            // Puts the count back from 0 to 1, which releases any CheckPauseAsync waiter.
            _pauseSemaphore.Release();
            
            ChangeStatus(TaskExecutionStatus.Running);
            return true;
        }
        
        /// <summary>
        /// 检查任务是否已暂停，如果已暂停则等待
        /// 子类在执行循环中应该定期调用此方法检查暂停状态
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        protected async Task CheckPauseAsync(CancellationToken cancellationToken)
        {
            // When the task is not paused, this returns at once without touching the semaphore, so
            // frequent calls in a loop cost little.
            if (_isPaused)
            {
                try
                {
                    // The waiter takes the slot freed by Resume and hands it straight back. That
                    // keeps the count at 1 for other waiters and for the next Pause.
                    await _pauseSemaphore.WaitAsync(cancellationToken);
                    _pauseSemaphore.Release();
                }
                catch (OperationCanceledException)
                {
                    // 任务被取消，继续抛出异常
                    throw;
                }
            }
        }

        /// <summary>
        /// 子类实现具体的任务执行逻辑
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        protected abstract Task<TResult> ExecuteInternalAsync(CancellationToken cancellationToken);

        /// <summary>
        /// 释放任务资源
        /// </summary>
        public virtual void Dispose()
        {
            // Disposes only the semaphore and the most recent run's token source. The event
            // factory has nothing to dispose.
            _pauseSemaphore.Dispose();
            _cts?.Dispose();
        }
    }
}
