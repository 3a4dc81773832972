/*
 * Contract for a runnable task: one asynchronous call taking a cancellation token and returning a
 * TaskResponse with result or error.
 */
using System.Threading;
using System.Threading.Tasks;
using SyneZo.TaskBase.Models;

namespace SyneZo.TaskBase.Interfaces
{
    public interface ITask<T>
    {
        /// <summary>
        /// 执行任务
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>任务响应</returns>
        Task<TaskResponse<T>> ExecuteAsync(CancellationToken cancellationToken = default);
    }
}
