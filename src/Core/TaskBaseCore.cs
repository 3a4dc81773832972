/*
 * Runs one subclass-supplied asynchronous operation at a time under a time limit and a
 * cancellation token, and turns its outcome into a TaskResponse marked Success, Cancelled, Timeout
 * or Failed. ExecuteAsync claims the instance under a lock, creates a linked token source and
 * awaits TaskFunction. For each outcome it calls the matching hook, stops the clock, builds the
 * response and raises StatusChangedEvent through ChangeTaskStatus. Cancel shares the status, flag
 * and token source with it. The CheckAwaitResult overloads poll a condition until it holds or a
 * limit passes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SyneZo.TaskBase.Interfaces;
using SyneZo.TaskBase.Models;

namespace SyneZo.TaskBase.Core
{

    public abstract class TaskBaseCore<T> : ITask<T>
    {
        private readonly TimeSpan _timeout;
        /// <summary>
        /// A new linked source is created at the start of every run and disposed when the run ends,
        /// so between runs this is null or disposed.
        /// </summary>
        private CancellationTokenSource _cts = null!;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly object _stateLock = new object();
        /// <summary>
        /// Volatile because ExecuteAsync sets it while work on another thread may read it through
        /// ShouldContinue.
        /// </summary>
        private volatile bool _isTaskCompleted = false;

        protected DateTime? _startTime;
        protected DateTime? _endTime;

        protected readonly string _taskName;

        /// <summary>
        /// Set to Running when a run starts, to the outcome by ChangeTaskStatus, and back to Normal
        /// when the run ends, so outcome values reach callers mainly through the event and the
        /// response.
        /// </summary>
        protected TaskStatusTypes _taskStatus;

        public event EventHandler<TaskStatusChangedEventArgs>? StatusChangedEvent;

        /// <summary>
        /// 任务执行函数
        /// 业务逻辑请实现此方法
        /// </summary>
        protected abstract Task<T> TaskFunction(CancellationToken cancellationToken = default);
        /// <summary>
        /// 任务超时执行函数
        /// </summary>
        protected abstract Task OnTaskTimeout();
        /// <summary>
        /// 任务取消执行函数
        /// </summary>
        protected abstract Task OnTaskCanceled(Exception? ex = null);
        /// <summary>
        /// 任务异常执行函数
        /// </summary>
        protected abstract Task OnTaskException(Exception? ex = null);


        /// <summary>
        /// 任务是否已完成
        /// </summary>
        protected bool IsTaskCompleted => _isTaskCompleted;
        /// <summary>
        /// Live while a run is in progress; after StopWatch it holds the last run's duration until
        /// the next run restarts it.
        /// </summary>
        protected TimeSpan ElapsedTime => _stopwatch.Elapsed;
        /// <summary>
        /// 任务是否应该继续执行
        /// </summary>
        protected bool ShouldContinue => !_isTaskCompleted && _taskStatus == TaskStatusTypes.Running;

        /// <summary>
        /// 初始化任务
        /// </summary>
        /// <param name="taskName">任务名称</param>
        /// <param name="timeout">任务超时</param>
        /// <exception cref="ArgumentNullException">任务名称为空时抛出</exception>
        protected TaskBaseCore(string taskName, TimeSpan timeout)
        {
            _timeout = timeout;
            _taskName = taskName ?? throw new ArgumentNullException(nameof(taskName), "任务名称不能为空");
        }

        #region 调用StatusChangedEvent事件

        /// <summary>
        /// 应用程序状态改变事件
        /// </summary>
        /// <param name="status">状态类型</param>
        /// <param name="message">状态信息，如果为空则为枚举的string</param>
        protected virtual void ChangeTaskStatus(TaskStatusTypes status, string? message = null, int taskIndex = -1)
        {
            // Changes are honoured only while a run is active: after the first terminal status, or
            // after the reset to Normal, later calls do nothing.
            if (_taskStatus != TaskStatusTypes.Running)
            {
                return;
            }

            // Index -1 denotes the task as a whole and updates its status; any other index leaves
            // the status as Running and only raises the event.
            if (taskIndex == -1)
            {
                _taskStatus = status;
            }

            StatusChangedEvent?.Invoke(this, new TaskStatusChangedEventArgs
            {
                Index = taskIndex,
                StatusType = status,
                StatusMsg = message ?? status.ToString(),
            });
        }

        #endregion


        /// <summary>
        /// 异步等待结果
        /// </summary>
        /// <param name="func">具体方法，返回一个布尔类型结果</param>
        /// <param name="timeout">方法执行超时时间<remarks>不包括func的执行时间</remarks></param>
        /// <param name="interval">func<remarks>的执行间隔时间</remarks></param>
        /// <param name="minProgressInterval">进度变化的最小时间间隔<remarks>不能小于func的执行间隔时间</remarks></param>
        /// <param name="onProgress">func返回结果为false时持续调用的方法，如果方法不为空，那么会无条件触发</param>
        /// <param name="cancellationToken">取消token</param>
        /// <returns>结果，true/false</returns>
        protected async Task<bool> CheckAwaitResult(Func<Task<bool>> func, TimeSpan timeout, TimeSpan interval,
            TimeSpan minProgressInterval, Action<TimeSpan, TimeSpan>? onProgress = null, CancellationToken cancellationToken = default)
        {
            // The limit is checked against time elapsed since this call, which includes the time
            // spent inside func as well as the delays.
            var stopwatch = Stopwatch.StartNew();
            var lastProgressTime = TimeSpan.Zero;

            // With a zero or negative timeout the loop is skipped and func is called once at the
            // end.
            while (stopwatch.Elapsed < timeout)
            {
                if (await func()) return true;
                if (onProgress != null)
                {
                    var elapsed = stopwatch.Elapsed;
                    // The first failing check always reports because lastProgressTime starts at
                    // zero; later reports are spaced by at least minProgressInterval, e.g. with
                    // 100 ms interval and 500 ms minimum, reports come at roughly 0, 500 and 1000
                    // ms.
                    if ((elapsed - lastProgressTime) >= minProgressInterval ||
                        lastProgressTime == TimeSpan.Zero)
                    {
                        lastProgressTime = elapsed;
                        var remainingTime = timeout - elapsed;
                        var progressRemaining = remainingTime > TimeSpan.Zero ? remainingTime : TimeSpan.Zero;

                        try
                        {
                            onProgress(elapsed, progressRemaining);
                        }
                        catch (Exception)
                        {
                            // 防止进度回调异常影响主逻辑，忽略异常继续执行
                        }
                    }
                }

                // func receives no token, so cancellation is seen only here, where the delay
                // throws TaskCanceledException out of this method; inside TaskFunction that sends
                // ExecuteAsync down its cancellation path.
                await Task.Delay(interval, cancellationToken);
            }
            // One last check after the limit, so a condition that became true during the final
            // delay still counts.
            return await func();
        }


        /// <summary>
        /// 异步等待结果
        /// </summary>
        /// <param name="func">具体方法，返回一个布尔类型结果</param>
        /// <param name="timeout">方法执行超时时间<remarks>不包括func的执行时间</remarks></param>
        /// <param name="interval">func<remarks>的执行间隔时间</remarks></param>
        /// <param name="minProgressInterval">进度变化的最小时间间隔<remarks>不能小于func的执行间隔时间</remarks></param>
        /// <param name="onProgress">func返回结果为false时持续调用的方法，如果方法不为空，那么会无条件触发</param>
        /// <param name="cancellationToken">取消token</param>
        /// <returns>结果，true/false</returns>
        protected Task<bool> CheckAwaitResult(Func<bool> func, TimeSpan timeout, TimeSpan interval,
            TimeSpan minProgressInterval, Action<TimeSpan, TimeSpan>? onProgress = null, CancellationToken cancellationToken = default)
        {
            // The synchronous predicate is wrapped with Task.FromResult, so it runs synchronously
            // on every check.
            return CheckAwaitResult(() => Task.FromResult(func()), timeout, interval, minProgressInterval, onProgress, cancellationToken);
        }

        /// <summary>
        /// 异步等待结果
        /// </summary>
        /// <param name="func">具体方法，返回一个布尔类型结果</param>
        /// <param name="cancellationToken">取消token</param>
        /// <returns></returns>
        protected async Task<bool> CheckAwaitResult(Func<Task<bool>> func, CancellationToken cancellationToken = default)
        {
            // Defaults: 5 s limit, checks every 100 ms; the 500 ms progress spacing has no effect
            // because no progress callback is passed.
            return await CheckAwaitResult(func, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(100),
                TimeSpan.FromMilliseconds(500), null, cancellationToken);
        }

        /// <summary>
        /// 异步等待结果
        /// </summary>
        /// <param name="func">具体方法，返回一个布尔类型结果</param>
        /// <param name="timeout">方法执行超时时间<remarks>不包括func的执行时间</remarks></param>
        /// <param name="cancellationToken">取消token</param>
        protected async Task<bool> CheckAwaitResult(Func<Task<bool>> func, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            return await CheckAwaitResult(func, timeout, TimeSpan.FromMilliseconds(100),
                TimeSpan.FromMilliseconds(500), null, cancellationToken);
        }

        /// <summary>
        /// 异步等待结果
        /// </summary>
        /// <param name="func">具体方法，返回一个布尔类型结果</param>
        /// <param name="timeout">方法执行超时时间<remarks>不包括func的执行时间</remarks></param>
        /// <param name="interval">func<remarks>的执行间隔时间</remarks></param>
        /// <param name="cancellationToken">取消token</param>
        /// <returns></returns>
        protected async Task<bool> CheckAwaitResult(Func<Task<bool>> func, TimeSpan timeout, TimeSpan interval, CancellationToken cancellationToken = default)
        {
            return await CheckAwaitResult(func, timeout, interval,
                TimeSpan.FromMilliseconds(500), null, cancellationToken);
        }

        /// <summary>
        /// 停止秒表
        /// </summary>
        protected void StopWatch()
        {
            // Each outcome path calls this before building its response, so the response carries
            // the final end time and duration.
            _endTime = DateTime.Now;
            _stopwatch.Stop();
        }

        /// <summary>
        /// 实例化任务
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<TaskResponse<T>> ExecuteAsync(CancellationToken cancellationToken = default)
        {
            // Every outcome path assigns this; if a hook throws, the exception leaves ExecuteAsync
            // after the finally block instead.
            TaskResponse<T>? response = null;
            //线程进入互斥区
            lock (_stateLock)
            {
                // A second call while a run is active is rejected, not queued.
                if (_taskStatus == TaskStatusTypes.Running)
                {
                    throw new InvalidOperationException($"任务{_taskName}正在运行");
                }

                _isTaskCompleted = false;
                // Linked to the caller's token so that either the caller or Cancel can stop the
                // run.
                _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _taskStatus = TaskStatusTypes.Running;
                _startTime = DateTime.Now;
            }

            try
            {
                try
                {
                    _stopwatch.Restart();
                    ChangeTaskStatus(TaskStatusTypes.Running, $"任务{_taskName}开始执行");
                    var taskExecution = TaskFunction(_cts.Token);

                    T? result;
                    try
                    {
                        // WaitAsync stops waiting when the limit passes or the token is cancelled,
                        // but does not stop TaskFunction itself; Timeout.InfiniteTimeSpan waits
                        // without limit.
                        result = await taskExecution.WaitAsync(_timeout, _cts.Token);
                    }
                    catch (TimeoutException)
                    {
                        throw new TimeoutException($"任务{_taskName}执行超时，超时时间: {_timeout}");
                    }
                    _cts?.Cancel();

                    StopWatch();

                    response = new TaskResponse<T>(result, TaskStatusTypes.Success, $"任务{_taskName}执行成功")
                    {
                        StartTime = _startTime,
                        EndTime = _endTime,
                        ElapsedTime = _stopwatch.Elapsed
                    };
                    ChangeTaskStatus(TaskStatusTypes.Success, $"任务{_taskName}执行成功");
                }
                catch (OperationCanceledException ex)
                {
                    _isTaskCompleted = true;
                    await OnTaskCanceled(ex);
                    StopWatch();
                    // The response carries a new CanceledException and an empty info string; the
                    // original exception goes only to OnTaskCanceled.
                    response = new TaskResponse<T>(new CanceledException($"任务{_taskName}被取消"),
                        TaskStatusTypes.Cancelled, "")
                    {
                        StartTime = _startTime,
                        EndTime = _endTime,
                        ElapsedTime = _stopwatch.Elapsed
                    };
                    ChangeTaskStatus(TaskStatusTypes.Cancelled, $"任务{_taskName}被取消");
                }
                catch (TimeoutException timeoutEx)
                {
                    _isTaskCompleted = true;
                    // The timed-out TaskFunction may still be running, so its token is cancelled
                    // before the hook runs.
                    _cts?.Cancel();
                    await OnTaskTimeout();
                    StopWatch();
                    response = new TaskResponse<T>(timeoutEx,
                        TaskStatusTypes.Timeout, $"任务{_taskName}执行超时")
                    {
                        StartTime = _startTime,
                        EndTime = _endTime,
                        ElapsedTime = _stopwatch.Elapsed
                    };
                    ChangeTaskStatus(TaskStatusTypes.Timeout, $"任务{_taskName}执行超时: {timeoutEx.Message}");
                }
                catch (Exception ex)
                {
                    _isTaskCompleted = true;
                    // Any exception from TaskFunction that is neither a cancellation nor a timeout
                    // ends here with status Failed.
                    await OnTaskException(ex);
                    StopWatch();
                    response = new TaskResponse<T>(ex,
                        TaskStatusTypes.Failed, $"任务{_taskName}执行异常")
                    {
                        StartTime = _startTime,
                        EndTime = _endTime,
                        ElapsedTime = _stopwatch.Elapsed
                    };
                    ChangeTaskStatus(TaskStatusTypes.Failed, $"任务{_taskName}执行异常: {ex.Message}");
                }
            }
            finally
            {
                _isTaskCompleted = true;
                //线程进入互斥区
                lock (_stateLock)
                {
                    // Done under the lock that Cancel also takes, and Cancel acts only on Running,
                    // so it does not signal a disposed source; Normal lets ExecuteAsync run again.
                    _cts?.Dispose();
                    _taskStatus = TaskStatusTypes.Normal;
                }
            }

            return response;
        }


        /// <summary>
        /// 取消任务
        /// </summary>
        public void Cancel()
        {
            //线程进入互斥区
            lock (_stateLock)
            {

                // Only a running task is cancelled; while ExecuteAsync is awaiting, WaitAsync
                // observes the token and the run ends with a Cancelled response.
                if (_taskStatus != TaskStatusTypes.Running)
                {
                    return;
                }

                try
                {
                    _cts?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // 已经被释放
                }
            }
        }
    }
}
