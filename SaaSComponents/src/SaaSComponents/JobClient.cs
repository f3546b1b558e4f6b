/*
 * Exposes a COM-visible job-service client that resolves its server address and backend from
 * configuration once, in the constructor, and then forwards every call to that backend. The
 * constructor builds a protocol-prefixed server URL, either from a redirect folder downloaded
 * through a file transfer manager or from plain settings. On the first construction in a process
 * it also decides production versus staging and writes that into the PlatformImpl setting. Each
 * public method opens a CatchLastWebException scope over the shared m_lastWebException, checks job
 * IDs through the backend and delegates. IsValid, IsUpdateAvailable and QueryJobsByStatus instead
 * build a fresh JobClientImp against the same URL.
 */
using ComponentFactory;
using DSSP_Utils;
using FEAInterfaces;
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using Utilities;


namespace SaaSComponents
{
    /// <summary>
    /// COM clients locate this class by this fixed GUID, so changing it detaches every consumer
    /// that registered against the old value.
    /// </summary>
    [Guid("03C777E4-3981-4C7B-B531-50660D2E4F33")]
    [ComVisible(true)]
    public class JobClient : IJobClient
    {
       /// <summary>
       /// Static, so it is shared by all instances in the process: only the first JobClient
       /// constructed evaluates IsProduction, and later instances reuse the cached result.
       /// </summary>
       static bool sbKnowH2V2_ENVIRONMENT = false;
       /// <summary>
       /// Holds the cached production decision; the first constructor overwrites it before it is
       /// read, and every later constructor reads it to set PlatformImpl.
       /// </summary>
       static bool sbUSEPRODUCTIONENVIRONMENT = true;
        public const string LOCAL_HOST_STRING = "localhost";
        public const string LOCAL_PROTOCOL_STRING = "https";


        protected string mDatabaseServer;

        protected string mDatabaseServerProtocol;

        protected string mJcVersion;

        protected int mMachineID;

        /// <summary>
        /// Chosen by the constructor's switch on the JobClientImp setting; nearly every public
        /// method routes through it.
        /// </summary>
        internal  JobClientBaseImp m_objJobClientImpl;

        /// <summary>
        /// A single error object shared by the backend and every CatchLastWebException scope;
        /// LastError reads its status code.
        /// </summary>
        internal LastWebException m_lastWebException;


        /// <summary>
        /// The order matters here: the error object is created first because IsProduction, called
        /// during construction, opens a scope over it.
        /// </summary>
        public JobClient()
        {
            m_lastWebException = new LastWebException();
            IConfigManager objConfigManager = null;
            try
            {
                objConfigManager = (IConfigManager)Factory.CreateComponent(typeof(ConfigManagerClass));
            }
            catch (Exception)
            {
            }
            // A non-empty DatabaseServerRedirect takes precedence; if resolving it yields an empty
            // name, the code below falls back to DatabaseServer and then to localhost.
            string DatabaseServerRedirect=objConfigManager.get_AppSetting("DatabaseServerRedirect");
            if (DatabaseServerRedirect!=null && DatabaseServerRedirect.Length>0)
            {
              mDatabaseServer = ResolveDBServerRedirect(DatabaseServerRedirect);
            }
            if (mDatabaseServer==null || mDatabaseServer.Length==0)
            {
                mDatabaseServer = objConfigManager.get_AppSetting("DatabaseServer");   
                if (mDatabaseServer==null || mDatabaseServer.Length==0)
                {
                    mDatabaseServer=LOCAL_HOST_STRING;
                }
            }


            // The protocol is resolved independently of the server, so a redirected host still
            // gets the configured protocol or "https".
            mDatabaseServerProtocol = objConfigManager.get_AppSetting("DatabaseServerProtocol");
            if (mDatabaseServerProtocol == null || mDatabaseServerProtocol.Length == 0)
            {
                mDatabaseServerProtocol = LOCAL_PROTOCOL_STRING;
            }
            mDatabaseServer = mDatabaseServerProtocol + "://" + mDatabaseServer;


            mJcVersion = objConfigManager.get_AppSetting("JobClientVersion");
            mMachineID = -1;

            string jobclimp = objConfigManager.get_AppSetting("JobClientImp");
            // Runs only once per process; PlatformImpl is cleared before the decision is computed,
            // so any stale value is not present while IsProduction runs.
            if (!sbKnowH2V2_ENVIRONMENT)
            {
               sbKnowH2V2_ENVIRONMENT = true;
               objConfigManager.set_AppSetting("PlatformImpl", "");
        
 
                String PlatformVer=objConfigManager.get_AppSetting("PlatformVer");
                // Packs both settings into one string, for example PlatformVer "1234" and
                // JobClientImp "Hydrogen" give "1234,Hydrogen", which IsProduction splits back
                // apart on the comma.
                string p = String.Format("{0},{1}", PlatformVer, jobclimp);
                sbUSEPRODUCTIONENVIRONMENT = IsProduction(p);
            }
            // This is written on every construction, so PlatformImpl always reflects the cached
            // process-wide decision, even after something else has changed the setting.
            if (sbUSEPRODUCTIONENVIRONMENT)
            {
               objConfigManager.set_AppSetting("PlatformImpl", "Production");
            }
            else
            {
               objConfigManager.set_AppSetting("PlatformImpl", "Staging");
            }

            
            

            // A missing or unrecognised JobClientImp value, including null, falls to the default
            // branch and selects JobClientHydrogenV2.
            switch (jobclimp)
            {
                case "Hydrogen":
                    m_objJobClientImpl = new JobClientHydrogen(mDatabaseServer, m_lastWebException);
                    break;
                case "HydrogenV2":
                    m_objJobClientImpl = new JobClientHydrogenV2(mDatabaseServer, m_lastWebException);
                    break;
                case "AVM0":
                    m_objJobClientImpl = new JobClientImp(mDatabaseServer, m_lastWebException);
                    break;
               default:
                    m_objJobClientImpl = new JobClientHydrogenV2(mDatabaseServer, m_lastWebException);
                    break;
            }
        }





        public string CreateJob(string JobType)
        {
            // The using scope is disposed whether the backend returns or throws, so every exit
            // passes through CatchLastWebException.
            using (new CatchLastWebException(m_lastWebException))
            {
                return m_objJobClientImpl.CreateJob(JobType);
            }
        }

        public bool ScheduleJob(string JobID, string UserID, string[] PropertyNames, string[] PropertyValues, string ParentJobID)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
        // Convert Array Values into Dictionary
                IDictionary<string,string> PropDict = PropertyNames.Select((id, index) => new { Key = id, Value = PropertyValues[index] }).ToDictionary(x => x.Key, x=>x.Value);
                // The dictionary above is built before this check by pairing each name with the
                // value at the same index. A duplicate name makes ToDictionary throw
                // ArgumentException, fewer values than names throws IndexOutOfRangeException, and
                // extra values are silently dropped.
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID");                    
                }                
                return m_objJobClientImpl.ScheduleJob(JobID, UserID, PropDict, ParentJobID);
            }
        }

        public void GetJobProperties(string JobID, ref string[] PropertyNames, out string[] PropertyValues)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                PropertyValues = null;
                // PropertyValues is set to null above so the out parameter is assigned before
                // validation can throw.
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID");
                }
                m_objJobClientImpl.GetJobProperties(JobID, ref PropertyNames, out PropertyValues);              
            }
        }

        public void GetJobProperty(string JobID, string PropertyName, out string PropertyValue)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                PropertyValue = null;

                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID"); 
                }
                m_objJobClientImpl.GetJobProperty(JobID, PropertyName, out PropertyValue);

            }
        }

        public void SetJobProperties(string JobID, string[] PropertyNames, string[] PropertyValues)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID");
                }
                // Count() on arrays equals their Length; unlike ScheduleJob, this method rejects
                // mismatched arrays explicitly before calling the backend.
                if (PropertyNames.Count() != PropertyValues.Count())
                {
                    throw new ArgumentException("Names and Values array count doesn't match");
                }
                m_objJobClientImpl.SetJobProperties(JobID, PropertyNames, PropertyValues);
            }
        }

        public void SetJobProperty(string JobID, string PropertyName, string PropertyValue)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID");
                }
                m_objJobClientImpl.SetJobProperty(JobID, PropertyName, PropertyValue);              
            }
        }

        public void QueryJobs(object JobType, object JobIDs, object Status, object UserID, object AfterTime, object BeforeTime, out string[] FoundJobIDs, out object[] PropertyNames, out object[] PropertyValues)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                m_objJobClientImpl.QueryJobs(JobType, JobIDs, Status, UserID, AfterTime, BeforeTime, out FoundJobIDs, out PropertyNames, out PropertyValues);               
            }            
        }

        public string get_UserID(string JobID)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID"); 
                }
                // User ID, parent ID and progress are read as job metadata by key, with
                // "dssp_userid", "dssp_parent" and "dssp_progress".
                return m_objJobClientImpl.GetJobMetaData(JobID, "dssp_userid");
            }           
        }

        public string get_ParentJobID(string JobID)
        {
             using (new CatchLastWebException(m_lastWebException))
             {
                 if (!m_objJobClientImpl.IsValidJobID(JobID))
                 {
                     throw new ArgumentException("invalid format for JobID"); 
                 }
                 return m_objJobClientImpl.GetJobMetaData(JobID, "dssp_parent");
             }           
        }

        public JobStatusEnum get_JobStatus(string JobID)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID");
                }
                return (m_objJobClientImpl.GetJobStatus(JobID));
            }
        }

        public void set_JobStatus(string JobID, JobStatusEnum value)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID"); 
                }
                // The enum is sent as its underlying integer value.
                m_objJobClientImpl.SetJobStatus(JobID, (int)value);             
            }           
        }

        public int get_JobProgress(string JobID)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID");
                }
                string strProgress = m_objJobClientImpl.GetJobMetaData(JobID, "dssp_progress");
                // Convert.ToInt32 returns 0 for a null string and throws FormatException for
                // non-numeric text, so missing progress reads as 0.
                return Convert.ToInt32(strProgress);
            }              
        }

        public void set_JobProgress(string JobID, int value)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID");
                }
                // Progress is written as an ordinary property under the same key that
                // get_JobProgress reads as metadata; for example, 42 is stored as "42".
                m_objJobClientImpl.SetJobProperty(JobID, "dssp_progress", value.ToString()); 
            }
        }


        /// <summary>
        /// The fixed dispatch ID 8 lets late-bound COM callers invoke AbortJob by number, so it
        /// must stay stable.
        /// </summary>
        [DispId(8)]
        public bool AbortJob(string JobID)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID"); 
                }
                m_objJobClientImpl.CancelJob(JobID);
                // Returns true whenever CancelJob returns; any failure reaches the caller only as
                // an exception.
                return true;
            }
        }

        public string CheckForJob(string JobType)
        {
            using (new CatchLastWebException(m_lastWebException))
            {                
                // No job ID validation is done here; the job type string is passed to the
                // backend's check-out call unchanged.
                return m_objJobClientImpl.CheckOutNextJob(JobType);
            }           
        }

        public string get_JobType(string JobID)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                     throw new ArgumentException("invalid format for JobID"); 
                }
                return m_objJobClientImpl.GetJobType(JobID);
            }
        }

        public bool IsValid()
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                // This always uses JobClientImp, whatever backend the constructor selected, with
                // the configured JobClientVersion; CheckValid below uses the selected backend
                // instead.
                JobClientBaseImp objJobClientImpl = new JobClientImp(mDatabaseServer, m_lastWebException);
                return  objJobClientImpl.IsValid(mJcVersion);              
            }          
        }

        public void GetJobsInfo(ref string[] JobIDs, ref int[] Status, ref int[] Progress)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                // IsValidJobIDs takes the array by ref, so the array used by the loop is whatever
                // it leaves in JobIDs.
                if (!m_objJobClientImpl.IsValidJobIDs(ref JobIDs))
                {
                    throw new ArgumentException("invalid format for JobID"); 
                }
                
                // Makes one backend call per ID with single-element arrays. Status and Progress
                // must be allocated by the caller with at least JobIDs.Length entries, or the
                // assignments below throw IndexOutOfRangeException.
                for (int i = 0; i < JobIDs.Length; i++)
                {
                    string[] jobID = new string[1];
                    jobID[0]=JobIDs[i];
                    int[] jobStatus = new int[1];
                    int[] jobProgress = new int[1];
                    m_objJobClientImpl.GetJobsInfo(ref jobID, ref jobStatus, ref jobProgress);
                    Status[i]=jobStatus[0];
                    Progress[i]=jobProgress[0];
                }                
            }      
        }

        public JobClientValidityEnum CheckValid()
		{
            using (new CatchLastWebException(m_lastWebException))
            {
                // Uses the selected backend, unlike IsValid, which always checks through
                // JobClientImp.
                return m_objJobClientImpl.CheckValid(mJcVersion);             
            }           
		}
			

        public string GetUserJobs(string aUser, string aType)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                return m_objJobClientImpl.GetUserJobs(aUser, aType);                
            }            
        }

        public string[] GetChildJobIDs(string parentid)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                // The parent ID goes through the same format check as any other job ID before
                // children are requested.
                if (!m_objJobClientImpl.IsValidJobID(parentid))
                {
                    throw new ArgumentException("invalid format for JobID");
                }
                return m_objJobClientImpl.GetChildJobIDs(parentid);
            }
        }

        public void GetJobTimes(string JobID, out string ScheduledTime, out string CompletedTime)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                if (!m_objJobClientImpl.IsValidJobID(JobID))
                {
                    throw new ArgumentException("invalid format for JobID"); 
                }
                m_objJobClientImpl.GetJobTimes(JobID, out ScheduledTime, out CompletedTime);
            }
        }

        
        public bool CheckOnline(out string Message)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                return m_objJobClientImpl.CheckOnline(out Message);                
            }            
        }

        public bool IsProduction(string BuildNo)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                // For example, "1234,HydrogenV2" gives buildNumber "1234" and impl "HydrogenV2". A
                // string with no comma gives impl "" and takes the default branch, and anything
                // after a second comma is ignored.
                string[] buildParts = BuildNo.Split(',');
                string buildNumber = buildParts[0];
                string impl = buildParts.Count() > 1 ? buildParts[1] : "";
                bool rtn = false;

                // Only "Hydrogen" uses JobClientHydrogen's check; "AVM0", "HydrogenV2" and any
                // other value all use JobClientHydrogenV2's.
                switch (impl)
                {
                    case "AVM0":
                        rtn = JobClientHydrogenV2.GetIsProduction(buildNumber);
                        break;
                    case "Hydrogen":
                        rtn = JobClientHydrogen.GetIsProduction(buildNumber);
                        break;
                    case "HydrogenV2":
                        rtn = JobClientHydrogenV2.GetIsProduction(buildNumber);
                        break;
                    default:
                        rtn = JobClientHydrogenV2.GetIsProduction(buildNumber);
                        break;
                }
                return rtn;

            }
        }

        public bool ReportStatus(int NumberRunningJobs, int JobCapacity, string MachineID)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                return m_objJobClientImpl.ReportStatus(NumberRunningJobs, JobCapacity, MachineID);
            }
        }

        public PlatformStatusEnum CheckPlatformStatus(string EventType, string ErrCode, out string  Message)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                return m_objJobClientImpl.CheckPlatformStatus(EventType, ErrCode, out Message);
            }
        }

        public bool IsUpdateAvailable(string Product, out string DownloadPath)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                JobClientBaseImp objJobClientImpl = new JobClientImp(mDatabaseServer, m_lastWebException);
                return objJobClientImpl.IsUpdateAvailable(Product, out DownloadPath);                
            }
        }

        public int LastError
        {
            get
            {
                // Reports the status code held by the shared LastWebException, the same object the
                // backend and every call's scope receive.
                return m_lastWebException.LastStatusCode;
            }
        }

        /*------------------------
         * Archive and Purge Support
         -------------------------*/

        public int QueryJobsByStatus(JobStatusEnum Status)
        {
            // Like IsValid, this creates a fresh JobClientImp rather than using the selected
            // backend.
            using (new CatchLastWebException(m_lastWebException))
            {
                JobClientBaseImp objJobClientImpl = new JobClientImp(mDatabaseServer, m_lastWebException);
                return objJobClientImpl.QueryJobsByStatus(Status);
            }
        }

        public string[] GetPurgableJobs(string aType, ref string[] aProps,
                                        int aWindowStart, int aWindowEnd)
        {
            using (new CatchLastWebException(m_lastWebException))
            {
                // The window bounds and the aProps array are passed to the backend unchanged;
                // aProps is by ref, so the backend may replace it.
                return m_objJobClientImpl.GetPurgableJobs(aType, ref aProps, aWindowStart, aWindowEnd);
            }
        }
        /// <summary>
        /// Returns an empty string when the file transfer component cannot be created or the
        /// download fails; the constructor then falls back to the DatabaseServer setting.
        /// </summary>
        protected string ResolveDBServerRedirect(String aRedirect)
        {
            String rtnServer = "";
            IFileTransferManager fm = null;
            try
            {
                fm = (IFileTransferManager)Factory.CreateComponent(typeof(FileTransferManagerClass));
            }
            catch (Exception)
            {
                return rtnServer;
            }
            // GetTempFileName creates an empty file. The download target is that path with the
            // redirect name appended, for example "tmp1A2.tmp" plus "prod" gives "tmp1A2.tmpprod",
            // a separate path next to the temp file.
            String tmpfile = System.IO.Path.GetTempFileName();
            String downloadname = tmpfile + aRedirect;
            // The server name is carried by the downloaded file's name, not its contents, so only
            // file names are inspected.
            if (fm.DownloadFolder("Builds\\" + aRedirect, downloadname)==true)
            {
                string[] FileList = Directory.GetFiles(downloadname);
                foreach (string fn in FileList)
                {
                    // Any file whose full path contains "ec2" is taken as the server name; if
                    // several match, the last one in the listing wins.
                    if (fn.Contains("ec2"))
                    {
                        rtnServer = Path.GetFileName(fn);
                    }
                    // Every downloaded file is deleted, matched or not, which leaves the folder
                    // empty for Directory.Delete below.
                    File.Delete(fn); 
                }                
            }
            // Cleanup errors are swallowed, for example when the download failed and the folder
            // was never created, so the resolved name is still returned.
            try
            {
                 File.Delete(tmpfile);
                 Directory.Delete(downloadname);
            }
            catch (Exception)
            {
            }
            return rtnServer;
        }
    }
}
