namespace FEAInterfaces
{
    /// <summary>
    /// A job's life: created, scheduled, checked out to run, then one of three ends
    /// </summary>
    public enum JobStatusEnum
    {
        Created,
        Scheduled,
        Running,
        Completed,
        Failed,
        Aborted
    }

    /// <summary>
    /// What the job server says of a job client's version: Outdated still works
    /// </summary>
    public enum JobClientValidityEnum
    {
        Valid,
        Outdated,
        Invalid
    }

    public enum PlatformStatusEnum
    {
        Online,
        Degraded,
        Offline
    }
}
