/*
 * Tests the life cycle of TaskBaseCore<int> through ProbeTask, a subclass whose job is a swappable
 * delegate and whose hooks record what they were given. Each test builds a ProbeTask, sets Body,
 * awaits ExecuteAsync, then checks the response's status, data and exception along with the
 * recorded hooks and events. Blocking supplies a body that signals when it starts and then waits
 * until its token is cancelled. That lets timeout and cancellation be triggered while the job is
 * actually running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SyneZo.TaskBase.Core;
using SyneZo.TaskBase.Models;
using Xunit;

namespace SyneZo.TaskBase.Tests
{
    /// <summary>
    /// A caller's task: runs Body as its job and records what the hooks are given.
    /// </summary>
    public class ProbeTask : TaskBaseCore<int>
    {
        /// <summary>
        /// The default body returns 0 at once, so a test that only calls Check needs no job of its
        /// own.
        /// </summary>
        public Func<ProbeTask, CancellationToken, Task<int>> Body { set; get; } = (_, _) => Task.FromResult(0);
        /// <summary>
        /// The token is kept so a test can see afterwards whether the run cancelled it.
        /// </summary>
        public CancellationToken Token { set; get; }
        public bool TimeoutCalled { set; get; }
        public bool CanceledCalled { set; get; }
        public Exception? ExceptionGiven { set; get; }
        /// <summary>
        /// The handler added in the constructor fills this list in firing order, across every run
        /// and after a run ends.
        /// </summary>
        public List<TaskStatusChangedEventArgs> Events { get; } = new List<TaskStatusChangedEventArgs>();

        public ProbeTask(string taskName, TimeSpan timeout) : base(taskName, timeout)
        {
            StatusChangedEvent += (_, e) => Events.Add(e);
        }

        public bool Continue => ShouldContinue;

        public void Report(int taskIndex) => ChangeTaskStatus(TaskStatusTypes.Running, "step", taskIndex);

        public Task<bool> Check(Func<bool> func, TimeSpan timeout, TimeSpan minProgressInterval,
            Action<TimeSpan, TimeSpan>? onProgress = null, CancellationToken cancellationToken = default)
        {
            // The poll interval is fixed at 20 ms, so only the timeout and the progress interval
            // vary between calls.
            return CheckAwaitResult(func, timeout, TimeSpan.FromMilliseconds(20), minProgressInterval, onProgress, cancellationToken);
        }

        protected override Task<int> TaskFunction(CancellationToken cancellationToken = default)
        {
            Token = cancellationToken;
            return Body(this, cancellationToken);
        }

        protected override Task OnTaskTimeout()
        {
            TimeoutCalled = true;
            return Task.CompletedTask;
        }

        protected override Task OnTaskCanceled(Exception? ex = null)
        {
            CanceledCalled = true;
            return Task.CompletedTask;
        }

        protected override Task OnTaskException(Exception? ex = null)
        {
            ExceptionGiven = ex;
            return Task.CompletedTask;
        }
    }

    public class TaskBaseCoreTests
    {
        private static readonly TimeSpan Long = TimeSpan.FromSeconds(30);

        /// <summary>
        /// started completes before the wait, so awaiting it proves the body has been entered. The
        /// infinite delay can only end through the token, by throwing.
        /// </summary>
        private static ProbeTask Blocking(TimeSpan timeout, TaskCompletionSource started)
        {
            return new ProbeTask("demo", timeout)
            {
                Body = async (_, token) =>
                {
                    started.SetResult();
                    await Task.Delay(Timeout.Infinite, token);
                    return 1;
                }
            };
        }

        [Fact]
        public async Task SuccessReturnsDataAndRunsAgain()
        {
            var task = new ProbeTask("demo", Long) { Body = async (_, _) => { await Task.Delay(20); return 42; } };

            var response = await task.ExecuteAsync();

            Assert.Equal(TaskStatusTypes.Success, response.TaskStatus);
            Assert.Equal(42, response.ResponseData);
            // The expected result message is built around the task name "demo".
            Assert.Equal("任务demo执行成功", response.ResultInfo);
            Assert.Null(response.Exception);
            Assert.NotNull(response.StartTime);
            Assert.True(response.EndTime >= response.StartTime);
            Assert.True(response.ElapsedTime > TimeSpan.Zero);
            // A successful run is expected to raise exactly two events, Running and then Success.
            Assert.Equal(new[] { TaskStatusTypes.Running, TaskStatusTypes.Success }, task.Events.ConvertAll(e => e.StatusType));
            // A second run on the same instance must succeed as well, so finished instances are
            // reusable.
            Assert.Equal(TaskStatusTypes.Success, (await task.ExecuteAsync()).TaskStatus);
        }

        [Fact]
        public async Task TimeoutCancelsTheJob()
        {
            var task = Blocking(TimeSpan.FromMilliseconds(200), new TaskCompletionSource());

            var response = await task.ExecuteAsync();

            Assert.Equal(TaskStatusTypes.Timeout, response.TaskStatus);
            Assert.IsType<TimeoutException>(response.Exception);
            Assert.True(task.TimeoutCalled);
            // The token given to the job must be cancelled once the timeout fires.
            Assert.True(task.Token.IsCancellationRequested);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task CancelOrCallerTokenCancelsTheRun(bool byCancel)
        {
            var started = new TaskCompletionSource();
            var task = Blocking(Long, started);
            using var caller = new CancellationTokenSource();

            // The run is left unawaited so it can be cancelled mid-job. Awaiting started makes
            // sure the cancel lands after the body has begun.
            var run = task.ExecuteAsync(caller.Token);
            await started.Task;
            if (byCancel)
            {
                task.Cancel();
            }
            else
            {
                caller.Cancel();
            }
            var response = await run;

            Assert.Equal(TaskStatusTypes.Cancelled, response.TaskStatus);
            // Both routes are expected to yield CanceledException, whether cancellation comes from
            // task.Cancel or from the caller's token.
            Assert.IsType<CanceledException>(response.Exception);
            Assert.True(task.CanceledCalled);
        }

        [Fact]
        public async Task ThrowingJobFails()
        {
            // Assert.Same checks that this exact instance reaches both the response and the hook
            // unwrapped.
            var error = new InvalidTimeZoneException("boom");
            var task = new ProbeTask("demo", Long) { Body = (_, _) => throw error };

            var response = await task.ExecuteAsync();

            Assert.Equal(TaskStatusTypes.Failed, response.TaskStatus);
            Assert.Same(error, response.Exception);
            Assert.Same(error, task.ExceptionGiven);
        }

        [Fact]
        public async Task OverlappingRunIsRejected()
        {
            var gate = new TaskCompletionSource<int>();
            // The gate keeps the first run pending, so the second call overlaps it and must throw
            // rather than return a response.
            var task = new ProbeTask("demo", Long) { Body = (_, _) => gate.Task };

            var first = task.ExecuteAsync();
            await Assert.ThrowsAsync<InvalidOperationException>(() => task.ExecuteAsync());
            gate.SetResult(7);

            Assert.Equal(TaskStatusTypes.Success, (await first).TaskStatus);
        }

        [Fact]
        public async Task SubStepFiresWhileRunningOnly()
        {
            var stillRunning = false;
            var task = new ProbeTask("demo", Long)
            {
                Body = (self, _) =>
                {
                    self.Report(2);
                    // ShouldContinue is read inside the body, where it is expected to be true.
                    stillRunning = self.Continue;
                    return Task.FromResult(0);
                }
            };

            await task.ExecuteAsync();
            // The report made after the run has ended is expected to raise nothing. The indices
            // therefore stay as the start event's -1, the sub-step's 2 and the end event's -1.
            task.Report(3);

            Assert.True(stillRunning);
            Assert.Equal(new[] { -1, 2, -1 }, task.Events.ConvertAll(e => e.Index));
            Assert.Equal(TaskStatusTypes.Running, task.Events[1].StatusType);
        }

        [Fact]
        public async Task CheckAwaitResultPollsReportsAndCancels()
        {
            var task = new ProbeTask("demo", Long);
            var calls = 0;
            // func turns true on its third call, well inside the 30-second limit.
            Assert.True(await task.Check(() => ++calls == 3, Long, Long));

            var progress = new List<TimeSpan>();
            // The progress callback throws on every call, yet the check must keep polling until
            // its 1.5 s limit and return false. It should report two to four times, first before
            // 500 ms and then at least 500 ms apart.
            var result = await task.Check(() => false, TimeSpan.FromSeconds(1.5), TimeSpan.FromMilliseconds(500),
                (elapsed, _) => { progress.Add(elapsed); throw new InvalidOperationException(); });

            Assert.False(result);
            Assert.InRange(progress.Count, 2, 4);
            Assert.True(progress[0] < TimeSpan.FromMilliseconds(500));
            for (var i = 1; i < progress.Count; i++)
            {
                Assert.True(progress[i] - progress[i - 1] >= TimeSpan.FromMilliseconds(500));
            }

            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // An already-cancelled token must raise TaskCanceledException instead of the check
            // returning false.
            await Assert.ThrowsAsync<TaskCanceledException>(() => task.Check(() => false, Long, Long, null, cancelled.Token));
        }

        [Fact]
        public void NullNameThrows()
        {
            Assert.Throws<ArgumentNullException>(() => new ProbeTask(null!, Long));
        }
    }
}
