namespace Melmedex.Workflows.Libraries.System
{
    /// <summary>
    /// An environment variable handed to a workflow's jobs.
    /// </summary>
    public class EnvironmentVariable
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
