/*
 * Carries a task's execution status as a message; the generic subclass adds a typed status value.
 */
using SyneZo.Core;

namespace SyneZo.TaskBase.Models
{
    public class TaskExecuteStatus
    {
        /// <summary>
        /// 状态信息
        /// </summary>
        public string StatusMessage { get; set; }
    }

    /// <summary>
    /// T has no constraint, so StatusType can hold any type.
    /// </summary>
    public class TaskExecuteStatus<T> : TaskExecuteStatus
    {
        /// <summary>
        /// 枚举状态
        /// </summary>
        public T StatusType { get; set; }
    }
}
