namespace QDNet
{
    /// <summary>
    /// Log levels of the jobs, compared against Configuration.LogLevel.
    /// </summary>
    public class LogType
    {
        /// <summary>
        /// every transmitted piece of data
        /// </summary>
        public const int AllData = 2;
        /// <summary>
        /// steps of a job seen by the application
        /// </summary>
        public const int ApplicationPipe = 1;
    }
}
