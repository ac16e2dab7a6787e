using System;
using System.Threading;
using System.Threading.Tasks;

namespace TaskMgr
{
    /// <summary>
    /// 任务状态枚举
    /// </summary>
    public enum TaskExecutionStatus
    {
        /// <summary>
        /// 未开始执行
        /// </summary>
        None,
        
        /// <summary>
        /// 正在执行
        /// </summary>
        Running,
        
        /// <summary>
        /// 已暂停
        /// </summary>
        Paused,
        
        /// <summary>
        /// 已完成
        /// </summary>
        Completed,
        
        /// <summary>
        /// 执行失败
        /// </summary>
        Failed,
        
        /// <summary>
        /// 已取消
        /// </summary>
        Canceled,
        
        /// <summary>
        /// 执行超时
        /// </summary>
        Timeout
    }

    /// <summary>
    /// 任务接口
    /// </summary>
    /// <typeparam name="TResult">任务结果类型</typeparam>
    public interface ITask<TResult>
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        string Id { get; }
        
        /// <summary>
        /// 任务名称
        /// </summary>
        string Name { get; }
        
        /// <summary>
        /// 任务执行结果
        /// </summary>
        TResult Result { get; }
        
        /// <summary>
        /// 任务状态
        /// </summary>
        TaskExecutionStatus Status { get; }
        
        /// <summary>
        /// 任务执行过程中的异常
        /// </summary>
        Exception Exception { get; }
        
        /// <summary>
        /// 任务开始时间
        /// </summary>
        DateTime? StartTime { get; }
        
        /// <summary>
        /// 任务结束时间
        /// </summary>
        DateTime? EndTime { get; }
        
        /// <summary>
        /// 任务执行耗时
        /// </summary>
        TimeSpan? Elapsed { get; }
        

        /// <summary>
        /// 任务进度（0-100）
        /// </summary>
        int Progress { get; }
        
        /// <summary>
        /// 任务是否已经结束（完成/失败/取消）
        /// </summary>
        bool IsEnded { get; }
        
        /// <summary>
        /// 任务进度变更事件
        /// </summary>
        event EventHandler<TaskProgressEventArgs> ProgressChanged;
        
        /// <summary>
        /// 任务状态变更事件
        /// </summary>
        event EventHandler<TaskStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// 执行任务
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        Task ExecuteAsync(CancellationToken cancellationToken = default);
        
        /// <summary>
        /// 暂停任务
        /// </summary>
        bool Pause();
        
        /// <summary>
        /// 恢复已暂停的任务
        /// </summary>
        bool Resume();

    }
}
