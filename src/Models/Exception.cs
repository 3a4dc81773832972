/*
 * Three exception types that only carry a message; the task base puts a CanceledException into the
 * response of a cancelled run.
 */
using System;

namespace SyneZo.TaskBase.Models
{
    public class CanceledException : Exception
    {

        public CanceledException(string message) : base(message)
        {

        }
    }

    public class SuccessException : Exception
    {

        public SuccessException(string message) : base(message)
        {

        }
    }

    public class FailedException : Exception
    {

        public FailedException(string message) : base(message)
        {

        }
    }
}
