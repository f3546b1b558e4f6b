/*
 * Declares the calls a job client makes to the job server: jobs and their string properties,
 * status and progress, finding and checking out jobs, and checks of the platform, the client's
 * version and updates. Arrays passed by ref or out carry results back in place.
 */
namespace FEAInterfaces
{
    /// <summary>
    /// A client of the job server: jobs, their properties and status, and the platform's state
    /// </summary>
    public interface IJobClient
    {
        string CreateJob(string JobType);
        /// <summary>
        /// PropertyNames and PropertyValues pair up by index; ParentJobID may be null for a job
        /// with no parent.
        /// </summary>
        bool ScheduleJob(string JobID, string UserID, string[] PropertyNames, string[] PropertyValues, string ParentJobID);
        void GetJobProperties(string JobID, ref string[] PropertyNames, out string[] PropertyValues);
        void GetJobProperty(string JobID, string PropertyName, out string PropertyValue);
        void SetJobProperties(string JobID, string[] PropertyNames, string[] PropertyValues);
        void SetJobProperty(string JobID, string PropertyName, string PropertyValue);
        void QueryJobs(object JobType, object JobIDs, object Status, object UserID, object AfterTime, object BeforeTime, out string[] FoundJobIDs, out object[] PropertyNames, out object[] PropertyValues);
        string get_UserID(string JobID);
        string get_ParentJobID(string JobID);
        JobStatusEnum get_JobStatus(string JobID);
        void set_JobStatus(string JobID, JobStatusEnum value);
        int get_JobProgress(string JobID);
        void set_JobProgress(string JobID, int value);
        bool AbortJob(string JobID);
        /// <summary>
        /// Sets the first scheduled job of the type running and answers its ID, or an empty string
        /// when none of that type is scheduled.
        /// </summary>
        string CheckForJob(string JobType);
        string get_JobType(string JobID);
        bool IsValid();
        /// <summary>
        /// Fills Status and Progress at each index of JobIDs, so the caller sizes all three arrays
        /// alike.
        /// </summary>
        void GetJobsInfo(ref string[] JobIDs, ref int[] Status, ref int[] Progress);
        JobClientValidityEnum CheckValid();
        string GetUserJobs(string aUser, string aType);
        string[] GetChildJobIDs(string parentid);
        void GetJobTimes(string JobID, out string ScheduledTime, out string CompletedTime);
        bool CheckOnline(out string Message);
        bool IsProduction(string BuildNo);
        bool ReportStatus(int NumberRunningJobs, int JobCapacity, string MachineID);
        PlatformStatusEnum CheckPlatformStatus(string EventType, string ErrCode, out string Message);
        bool IsUpdateAvailable(string Product, out string DownloadPath);
        /// <summary>
        /// The HTTP status of the last failed request within the latest call, or 0 when none of
        /// that call's requests failed.
        /// </summary>
        int LastError { get; }
        int QueryJobsByStatus(JobStatusEnum Status);
        string[] GetPurgableJobs(string aType, ref string[] aProps, int aWindowStart, int aWindowEnd);
    }
}
