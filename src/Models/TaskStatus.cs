/*
 * Holds a status category value paired with a free-form message string.
 */
using System.Threading.Tasks;

namespace SyneZo.TaskBase.Models
{
    public class TaskStatus
    {
        public TaskStatusTypes StatusType { get; set; }
        public string StatusMessage { get; set; }
    }
}
