/*
 * Runs a job of a given number of one-second steps under a timeout, printing each status event and
 * then the final response. Main reads the step count and the timeout in seconds from the
 * arguments, defaulting to 3 and 5. It subscribes to status changes and to Ctrl+C, then awaits a
 * single ExecuteAsync. With the arguments 10 and 5, ten seconds of steps run past the five-second
 * limit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SyneZo.TaskBase.Core;
using SyneZo.TaskBase.Models;

namespace SyneZo.TaskBase.Example
{
    /// <summary>
    /// A job of N steps of about one second each, reporting every step.
    /// </summary>
    public class StepTask : TaskBaseCore<int>
    {
        private readonly int _steps;

        public StepTask(int steps, TimeSpan timeout) : base("StepTask", timeout)
        {
            _steps = steps;
        }

        protected override async Task<int> TaskFunction(CancellationToken cancellationToken = default)
        {
            var done = 0;
            // The loop ends when ShouldContinue turns false or all steps are done, so the value it
            // returns is the number of completed steps.
            while (ShouldContinue && done < _steps)
            {
                // Passing the token lets a cancelled run leave in the middle of a step by
                // throwing, without waiting out the full second.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                done++;
                // The count of completed steps goes out as the event index, so the third step is
                // reported with index 3.
                ChangeTaskStatus(TaskStatusTypes.Running, $"step {done} of {_steps} done", done);
            }
            return done;
        }

        protected override Task OnTaskTimeout()
        {
            Console.WriteLine("hook: timeout");
            return Task.CompletedTask;
        }

        protected override Task OnTaskCanceled(Exception? ex = null)
        {
            Console.WriteLine("hook: cancelled");
            return Task.CompletedTask;
        }

        protected override Task OnTaskException(Exception? ex = null)
        {
            Console.WriteLine($"hook: exception {ex?.Message}");
            return Task.CompletedTask;
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // int.Parse and double.Parse throw on text that is not a number; no range check is
            // made, so 0 steps ends the run at once.
            var steps = args.Length > 0 ? int.Parse(args[0]) : 3;
            var timeout = TimeSpan.FromSeconds(args.Length > 1 ? double.Parse(args[1]) : 5);

            var task = new StepTask(steps, timeout);
            task.StatusChangedEvent += (_, e) => Console.WriteLine($"event [{e.Index}] {e.StatusType}: {e.StatusMsg}");
            Console.CancelKeyPress += (_, e) =>
            {
                // Setting Cancel keeps the process alive after Ctrl+C, so the run can wind down
                // through task.Cancel and the response still gets printed.
                e.Cancel = true;
                task.Cancel();
            };

            var response = await task.ExecuteAsync();
            Console.WriteLine($"TaskStatus: {response.TaskStatus}");
            Console.WriteLine($"ResponseData: {response.ResponseData}");
            Console.WriteLine($"ResultInfo: {response.ResultInfo}");
            // Exception is null after a successful run, so this prints an empty value.
            Console.WriteLine($"Error: {response.Exception?.Message}");
            Console.WriteLine($"ElapsedTime: {response.ElapsedTime}");
        }
    }
}
