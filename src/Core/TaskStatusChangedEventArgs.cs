/*
 * Data sent with StatusChangedEvent: an index, a status type and a message.
 */
using System;

namespace SyneZo.TaskBase.Core
{
    public class TaskStatusChangedEventArgs : EventArgs
    {
        public int Index { set; get; }
        public Models.TaskStatusTypes StatusType { set; get; }
        public string? StatusMsg { set; get; }
    }
}
