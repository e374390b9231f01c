using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Lets work run without being awaited.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on its own and logs the exception it ends in, if any.
        /// </summary>
        /// <param name="task">The task to leave running.</param>
        /// <param name="logger">Receives the exception the task ends in.</param>
        public static async void Forget(this Task task, ILogger logger)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (System.Exception exception)
            {
                logger.LogWarn("A background task failed.", exception);
            }
        }
    }
}
