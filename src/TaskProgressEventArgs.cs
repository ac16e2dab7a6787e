using System;

namespace TaskMgr
{
    /// <summary>
    /// 任务进度变更事件参数
    /// </summary>
    public class TaskProgressEventArgs : EventArgs
    {
        /// <summary>
        /// 进度百分比（0-100）
        /// </summary>
        public int ProgressPercentage { get; }
        
        /// <summary>
        /// 进度消息
        /// </summary>
        public string Message { get; }
        
        /// <summary>
        /// 初始化任务进度事件参数
        /// </summary>
        /// <param name="progressPercentage">进度百分比</param>
        /// <param name="message">进度消息</param>
        public TaskProgressEventArgs(int progressPercentage, string message = null)
        {
            // Stored as given; values coming from ReportProgress are already clamped to 0-100.
            // Message may be null.
            ProgressPercentage = progressPercentage;
            Message = message;
        }
    }
}
