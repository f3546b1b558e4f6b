/*
 * The job server calls behind JobClient, made over HTTP with IO_Request. The server keeps records
 * of string properties in collections (jobs, machines, settings, platform, products) under the
 * API root of each implementation, and finds records by their property values. A job is such a
 * record: its own data stands beside the caller's properties under dssp_ names (type, status,
 * userid, parent, progress, and the scheduled and completed times).
 */
using DSSP_Utils;
using FEAInterfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using Utilities;

namespace SaaSComponents
{
    internal abstract class JobClientBaseImp
    {
        protected string mApiRoot;

        protected LastWebException mLastWebException;

        /// <param name="ApiRoot">The server's URL and the path of this implementation's API</param>
        protected JobClientBaseImp(string ApiRoot, LastWebException lastWebException)
        {
            mApiRoot = ApiRoot;
            mLastWebException = lastWebException;
        }

        /// <summary>
        /// A build number with a pre-release part, such as 2.1.0-beta, is a staging build
        /// </summary>
        public static bool GetIsProduction(string buildNo)
        {
            return !buildNo.Contains('-');
        }

        /// <summary>
        /// Sends one request and answers the reply's body; a failed request's HTTP status goes to
        /// the LastWebException before an S3Exception is thrown
        /// </summary>
        protected string Send(string verb, string path, IDictionary<string, string> body = null)
        {
            IO_Request request = new IO_Request(mApiRoot + "/" + path, verb, body == null ? null : JsonSerializer.Serialize(body));
            IO_Result result = request.Send(true, true);
            HttpWebResponse response = result.response as HttpWebResponse;
            if (response != null)
            {
                if (result.state == IO_Result.IO_ResultState.FAILURE)
                {
                    mLastWebException.LastStatusCode = (int)response.StatusCode;
                }
                response.Close();
            }
            result.TestFailure();
            return result.result;
        }

        protected Dictionary<string, string> GetRecord(string path)
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(Send("GET", path));
        }

        /// <summary>
        /// The records of a collection whose properties have the given values; a null value matches any
        /// </summary>
        protected Dictionary<string, Dictionary<string, string>> Query(string collection, IDictionary<string, string> filter)
        {
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(Send("GET", collection + QueryString(filter)));
        }

        protected static string QueryString(IDictionary<string, string> parameters)
        {
            return "?" + string.Join("&", parameters.Where(p => p.Value != null).Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
        }

        protected static string Now()
        {
            return DateTime.UtcNow.ToString("o");
        }

        protected static DateTime? Time(Dictionary<string, string> job, string name)
        {
            string time = job.GetValueOrDefault(name);
            return time == null ? null : DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        protected static string Status(JobStatusEnum status)
        {
            return ((int)status).ToString();
        }

        public bool IsValidJobID(string JobID)
        {
            Guid id;
            return Guid.TryParse(JobID, out id);
        }

        public bool IsValidJobIDs(ref string[] JobIDs)
        {
            return JobIDs.All(IsValidJobID);
        }

        public string CreateJob(string JobType)
        {
            return Send("POST", "jobs", new Dictionary<string, string> { { "dssp_type", JobType }, { "dssp_status", Status(JobStatusEnum.Created) }, { "dssp_progress", "0" } });
        }

        public bool ScheduleJob(string JobID, string UserID, IDictionary<string, string> Properties, string ParentJobID)
        {
            Dictionary<string, string> job = new Dictionary<string, string>(Properties);
            job["dssp_userid"] = UserID;
            job["dssp_parent"] = ParentJobID;
            job["dssp_status"] = Status(JobStatusEnum.Scheduled);
            job["dssp_scheduled"] = Now();
            Send("PATCH", "jobs/" + JobID, job);
            return true;
        }

        /// <summary>
        /// The values of the named properties; with no names given, the names of all are handed back too
        /// </summary>
        public void GetJobProperties(string JobID, ref string[] PropertyNames, out string[] PropertyValues)
        {
            Dictionary<string, string> job = GetRecord("jobs/" + JobID);
            if (PropertyNames == null)
            {
                PropertyNames = job.Keys.ToArray();
            }
            PropertyValues = PropertyNames.Select(name => job.GetValueOrDefault(name)).ToArray();
        }

        public void GetJobProperty(string JobID, string PropertyName, out string PropertyValue)
        {
            PropertyValue = GetJobMetaData(JobID, PropertyName);
        }

        public string GetJobMetaData(string JobID, string Name)
        {
            return GetRecord("jobs/" + JobID).GetValueOrDefault(Name);
        }

        public void SetJobProperties(string JobID, string[] PropertyNames, string[] PropertyValues)
        {
            Send("PATCH", "jobs/" + JobID, PropertyNames.Zip(PropertyValues).ToDictionary(p => p.First, p => p.Second));
        }

        public void SetJobProperty(string JobID, string PropertyName, string PropertyValue)
        {
            SetJobProperties(JobID, new[] { PropertyName }, new[] { PropertyValue });
        }

        public JobStatusEnum GetJobStatus(string JobID)
        {
            return (JobStatusEnum)Convert.ToInt32(GetJobMetaData(JobID, "dssp_status"));
        }

        /// <summary>
        /// Sets the status; Completed, Failed and Aborted also set the completed time
        /// </summary>
        public void SetJobStatus(string JobID, int Status)
        {
            Dictionary<string, string> job = new Dictionary<string, string> { { "dssp_status", Status.ToString() } };
            if (Status >= (int)JobStatusEnum.Completed)
            {
                job["dssp_completed"] = Now();
            }
            Send("PATCH", "jobs/" + JobID, job);
        }

        public void CancelJob(string JobID)
        {
            SetJobStatus(JobID, (int)JobStatusEnum.Aborted);
        }

        /// <summary>
        /// Sets the first scheduled job of the type running and answers its ID, or "" when there is none
        /// </summary>
        public string CheckOutNextJob(string JobType)
        {
            string query = QueryString(new Dictionary<string, string> { { "dssp_type", JobType }, { "dssp_status", Status(JobStatusEnum.Scheduled) } });
            return Send("POST", "jobs/checkout" + query, new Dictionary<string, string> { { "dssp_status", Status(JobStatusEnum.Running) } });
        }

        public string GetJobType(string JobID)
        {
            return GetJobMetaData(JobID, "dssp_type");
        }

        public void GetJobsInfo(ref string[] JobIDs, ref int[] Status, ref int[] Progress)
        {
            for (int i = 0; i < JobIDs.Length; i++)
            {
                Dictionary<string, string> job = GetRecord("jobs/" + JobIDs[i]);
                Status[i] = Convert.ToInt32(job["dssp_status"]);
                Progress[i] = Convert.ToInt32(job["dssp_progress"]);
            }
        }

        /// <summary>
        /// The IDs, comma-separated, of the user's jobs of the type
        /// </summary>
        public string GetUserJobs(string aUser, string aType)
        {
            return string.Join(",", Query("jobs", new Dictionary<string, string> { { "dssp_userid", aUser }, { "dssp_type", aType } }).Keys);
        }

        public string[] GetChildJobIDs(string parentid)
        {
            return Query("jobs", new Dictionary<string, string> { { "dssp_parent", parentid } }).Keys.ToArray();
        }

        public void GetJobTimes(string JobID, out string ScheduledTime, out string CompletedTime)
        {
            Dictionary<string, string> job = GetRecord("jobs/" + JobID);
            ScheduledTime = job.GetValueOrDefault("dssp_scheduled");
            CompletedTime = job.GetValueOrDefault("dssp_completed");
        }

        /// <summary>
        /// Finds jobs by the values given (null: any): JobIDs a string or string[], Status a
        /// JobStatusEnum or number, the times bound the scheduled time. Each job's property names
        /// and values come as a string[] apiece.
        /// </summary>
        public void QueryJobs(object JobType, object JobIDs, object Status, object UserID, object AfterTime, object BeforeTime, out string[] FoundJobIDs, out object[] PropertyNames, out object[] PropertyValues)
        {
            IEnumerable<KeyValuePair<string, Dictionary<string, string>>> jobs = Query("jobs", new Dictionary<string, string>
            {
                { "dssp_type", JobType?.ToString() },
                { "dssp_status", Status == null ? null : Convert.ToInt32(Status).ToString() },
                { "dssp_userid", UserID?.ToString() }
            });
            if (JobIDs != null)
            {
                string[] ids = JobIDs as string[] ?? new[] { JobIDs.ToString() };
                jobs = jobs.Where(job => ids.Contains(job.Key));
            }
            if (AfterTime != null)
            {
                jobs = jobs.Where(job => Time(job.Value, "dssp_scheduled") > Convert.ToDateTime(AfterTime).ToUniversalTime());
            }
            if (BeforeTime != null)
            {
                jobs = jobs.Where(job => Time(job.Value, "dssp_scheduled") < Convert.ToDateTime(BeforeTime).ToUniversalTime());
            }
            FoundJobIDs = jobs.Select(job => job.Key).ToArray();
            PropertyNames = jobs.Select(job => (object)job.Value.Keys.ToArray()).ToArray();
            PropertyValues = jobs.Select(job => (object)job.Value.Values.ToArray()).ToArray();
        }

        public int QueryJobsByStatus(JobStatusEnum Status)
        {
            return Query("jobs", new Dictionary<string, string> { { "dssp_status", ((int)Status).ToString() } }).Count;
        }

        /// <summary>
        /// The jobs of the type that ended at least aWindowStart and less than aWindowEnd days ago;
        /// aProps comes in as property names and goes out as their values, job after job
        /// </summary>
        public string[] GetPurgableJobs(string aType, ref string[] aProps, int aWindowStart, int aWindowEnd)
        {
            string[] names = aProps;
            List<KeyValuePair<string, Dictionary<string, string>>> jobs = Query("jobs", new Dictionary<string, string> { { "dssp_type", aType } })
                .Where(job =>
                {
                    double? age = (DateTime.UtcNow - Time(job.Value, "dssp_completed"))?.TotalDays;
                    return age >= aWindowStart && age < aWindowEnd;
                }).ToList();
            aProps = jobs.SelectMany(job => names.Select(name => job.Value.GetValueOrDefault(name))).ToArray();
            return jobs.Select(job => job.Key).ToArray();
        }

        /// <summary>
        /// Compares the version with the oldest that the server takes and its current one
        /// </summary>
        public JobClientValidityEnum CheckValid(string JcVersion)
        {
            Dictionary<string, string> client = GetRecord("settings/client");
            Version version;
            if (!Version.TryParse(JcVersion, out version) || version < Version.Parse(client["minimum"]))
            {
                return JobClientValidityEnum.Invalid;
            }
            return version < Version.Parse(client["current"]) ? JobClientValidityEnum.Outdated : JobClientValidityEnum.Valid;
        }

        public bool IsValid(string JcVersion)
        {
            return CheckValid(JcVersion) != JobClientValidityEnum.Invalid;
        }

        public bool CheckOnline(out string Message)
        {
            try
            {
                Message = Send("GET", "");
                return true;
            }
            catch (Exception e)
            {
                Message = e.Message;
                return false;
            }
        }

        public bool ReportStatus(int NumberRunningJobs, int JobCapacity, string MachineID)
        {
            Send("PUT", "machines/" + Uri.EscapeDataString(MachineID), new Dictionary<string, string>
            {
                { "running", NumberRunningJobs.ToString() }, { "capacity", JobCapacity.ToString() }, { "reported", Now() }
            });
            return true;
        }

        public PlatformStatusEnum CheckPlatformStatus(string EventType, string ErrCode, out string Message)
        {
            Dictionary<string, string> platform = GetRecord("platform/" + Uri.EscapeDataString(EventType) + QueryString(new Dictionary<string, string> { { "errcode", ErrCode } }));
            Message = platform["message"];
            return Enum.Parse<PlatformStatusEnum>(platform["status"]);
        }

        /// <summary>
        /// True, with its download path, when the server offers a build of the product
        /// </summary>
        public bool IsUpdateAvailable(string Product, out string DownloadPath)
        {
            try
            {
                DownloadPath = GetRecord("products/" + Uri.EscapeDataString(Product))["path"];
                return true;
            }
            catch (S3Exception) when (mLastWebException.LastStatusCode == (int)HttpStatusCode.NotFound)
            {
                DownloadPath = null;
                return false;
            }
        }
    }

    /// <summary>
    /// The AVM0 API of the job server
    /// </summary>
    internal class JobClientImp : JobClientBaseImp
    {
        public JobClientImp(string DatabaseServer, LastWebException lastWebException)
            : base(DatabaseServer + "/avm0", lastWebException)
        {
        }
    }

    /// <summary>
    /// The Hydrogen API of the job server
    /// </summary>
    internal class JobClientHydrogen : JobClientBaseImp
    {
        public JobClientHydrogen(string DatabaseServer, LastWebException lastWebException)
            : base(DatabaseServer + "/hydrogen", lastWebException)
        {
        }
    }

    /// <summary>
    /// The second Hydrogen API of the job server
    /// </summary>
    internal class JobClientHydrogenV2 : JobClientBaseImp
    {
        public JobClientHydrogenV2(string DatabaseServer, LastWebException lastWebException)
            : base(DatabaseServer + "/hydrogenv2", lastWebException)
        {
        }
    }
}
