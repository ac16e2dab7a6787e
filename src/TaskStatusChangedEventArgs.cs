using System;

namespace TaskMgr
{
    /// <summary>
    /// 任务状态变更事件参数
    /// </summary>
    public class TaskStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// 旧状态
        /// </summary>
        public TaskExecutionStatus OldStatus { get; }
        
        /// <summary>
        /// 新状态
        /// </summary>
        public TaskExecutionStatus NewStatus { get; }
        
        /// <summary>
        /// 状态变更消息
        /// </summary>
        public string Message { get; }
        
        /// <summary>
        /// 初始化任务状态事件参数
        /// </summary>
        /// <param name="oldStatus">旧状态</param>
        /// <param name="newStatus">新状态</param>
        /// <param name="message">状态变更消息</param>
        public TaskStatusChangedEventArgs(TaskExecutionStatus oldStatus, TaskExecutionStatus newStatus, string message = null)
        {
            // When raised by ChangeStatus, OldStatus never equals NewStatus. Message is null for
            // transitions made without one, such as to Running, Paused or Completed.
            OldStatus = oldStatus;
            NewStatus = newStatus;
            Message = message;
        }
    }
}
