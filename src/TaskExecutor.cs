using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TaskMgr
{
    /// <summary>
    /// 任务执行器 - 统一管理任务的执行
    /// </summary>
    public class TaskExecutor
    {
        /// <summary>
        /// Keyed by task Id; TryAdd keeps an existing entry, so a second task with the same Id is
        /// not added while one runs.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _runningTasks = new ConcurrentDictionary<string, object>();
        
        /// <summary>
        /// 全局任务取消管理器 - 管理所有正在运行的任务的取消令牌
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _taskCancellationSources = 
            new ConcurrentDictionary<string, CancellationTokenSource>();
        

        /// <summary>
        /// 执行任务
        /// </summary>
        /// <typeparam name="TTask">任务类型</typeparam>
        /// <typeparam name="TResult">任务结果类型</typeparam>
        /// <param name="task">任务</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>任务结果</returns>
        public async Task<TResult> ExecuteAsync<TTask, TResult>(ITask<TResult> task, CancellationToken cancellationToken = default)
            where TTask : ITask<TResult>
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            // 创建关联的取消令牌
            var taskCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var added = false;
            
            try
            {
                // Entries exist only while the run is awaited; the finally block removes them even
                // when ExecuteAsync throws, but only if this run added them.
                added = _runningTasks.TryAdd(task.Id, task);
                if (added)
                {
                    _taskCancellationSources.TryAdd(task.Id, taskCts);
                }
                
                // The linked source fires on either the caller's token or CancelTask.
                await task.ExecuteAsync(taskCts.Token);
                return task.Result;
            }
            finally
            {
                if (added)
                {
                    _runningTasks.TryRemove(task.Id, out _);
                    _taskCancellationSources.TryRemove(task.Id, out _);
                }
                
                // 清理取消令牌并释放资源
                // The source is removed from the map before disposal, so CancelTask no longer
                // finds it.
                taskCts.Dispose();
            }
        }
        
        /// <summary>
        /// 获取所有正在运行的任务
        /// </summary>
        /// <returns>任务列表</returns>
        public IEnumerable<object> GetRunningTasks()
        {
            // A snapshot copy, so callers can enumerate while tasks start and finish.
            return _runningTasks.Values.ToList();
        }
        
        /// <summary>
        /// 取消所有正在运行的任务
        /// </summary>
        public void CancelAllTasks()
        {
            // Keys are copied first so tasks finishing during the loop do not disturb enumeration;
            // CancelTask for a finished task returns false.
            foreach (var taskId in _runningTasks.Keys.ToList())
            {
                CancelTask(taskId); // 通过全局令牌管理取消任务
            }
        }
        
        /// <summary>
        /// 取消特定任务
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <returns>是否成功发起取消请求</returns>
        public bool CancelTask(string taskId)
        {
            // A null or empty Id is an argument error; an unknown Id returns false.
            if (string.IsNullOrEmpty(taskId))
            {
                throw new ArgumentException("任务ID不能为空", nameof(taskId));
            }
            
            // 通过全局任务取消管理器来取消任务
            if (_taskCancellationSources.TryGetValue(taskId, out var cts))
            {
                // 防止重复取消和空引用异常
                try
                {
                    // Only the first request returns true. The source may be disposed between
                    // lookup and Cancel when the run ends at the same time; that is reported as
                    // false.
                    if (!cts.IsCancellationRequested)
                    {
                        cts.Cancel();
                        return true;
                    }
                }
                catch (ObjectDisposedException)
                {
                    // 取消令牌源已被释放，忽略异常
                }
            }
            
            return false;
        }
    }
}
