/*
 * Response objects returned by task runs. The non-generic class adds start and end times, elapsed
 * time and a task status to BaseResponse, and the generic one adds the typed result. Each
 * constructor passes its message, and any exception, to a BaseResponse constructor and then sets
 * the status. The timing properties are left for the caller to fill in with an object initializer,
 * as ExecuteAsync does.
 */
using System;
using SyneZo.Core.Models;

namespace SyneZo.TaskBase.Models
{
    public class TaskResponse : BaseResponse
    {
        public DateTime? StartTime { set; get; }

        public DateTime? EndTime { set; get; }
        public TimeSpan? ElapsedTime { get; set; }

        public TaskStatusTypes TaskStatus { set; get; }

        public TaskResponse()
        {

        }

        public TaskResponse(TaskStatusTypes taskStatus, string resultInfo) : base(resultInfo)
        {
            TaskStatus = taskStatus;
        }

        public TaskResponse(Exception ex, TaskStatusTypes taskStatus, string resultInfo = "") : base(ex, resultInfo)
        {
            TaskStatus = taskStatus;
        }
    }


    public class TaskResponse<T> : TaskResponse
    {
        public T? ResponseData { set; get; }

        public TaskResponse()
        {

        }

        public TaskResponse(T responseData, TaskStatusTypes taskStatus, string resultInfo = "") : base(taskStatus,
            resultInfo)
        {
            ResponseData = responseData;
        }

        public TaskResponse(Exception ex, TaskStatusTypes taskStatus, string resultInfo = "") : base(ex, taskStatus,
            resultInfo)
        {

        }

        public TaskResponse(T? responseData, Exception ex, TaskStatusTypes taskStatus, string resultInfo = "") : base(ex, taskStatus,
            resultInfo)
        {
            ResponseData = responseData;
        }
    }
}
