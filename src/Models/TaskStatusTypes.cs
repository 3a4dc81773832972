using System;

namespace SyneZo.TaskBase.Models
{
    /// <summary>
    /// 任务状态类型
    /// </summary>
    public enum TaskStatusTypes
    {
        /// <summary>
        /// 正常状态
        /// </summary>
        Normal,
        /// <summary>
        /// 运行状态
        /// </summary>
        Running,
        /// <summary>
        /// 成功状态
        /// </summary>
        Success,
        /// <summary>
        /// 失败状态
        /// </summary>
        Failed,
        /// <summary>
        /// 超时状态
        /// </summary>
        Timeout,
        /// <summary>
        /// 异常状态
        /// </summary>
        Exception,
        /// <summary>
        /// 取消状态
        /// </summary>
        Cancelled,
    }
}
