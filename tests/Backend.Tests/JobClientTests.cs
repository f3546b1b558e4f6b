using FEAInterfaces;
using JobServerStandIn;
using SaaSComponents;
using System;
using System.IO;
using System.Net.Http;
using Utilities;
using Xunit;

namespace Backend.Tests
{
    // JobClient against the stand-in job server, started here; the redirect test also needs the
    // storage stand-in (moto_server) on port 5055.
    public class JobClientTests
    {
        const string Server = "127.0.0.1:18765";

        static readonly ConfigManagerClass sConfig = new ConfigManagerClass();

        static JobClientTests()
        {
            JobServer.Start(18765, Path.Combine(AppContext.BaseDirectory, "seed.json"));
            // These overrides outlive each test and are read by every JobClient made afterwards;
            // version 1.1 is the one the version test expects to be Outdated.
            sConfig.set_AppSetting("DatabaseServer", Server);
            sConfig.set_AppSetting("DatabaseServerProtocol", "http");
            sConfig.set_AppSetting("JobClientVersion", "1.1");
        }

        readonly JobClient client = new JobClient();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh type GUID.
        /// </summary>
        readonly string type = Guid.NewGuid().ToString();

        /// <summary>
        /// Creates a job of this test's type and schedules it with one property, input = part.step,
        /// which later asserts look for.
        /// </summary>
        string ScheduledJob(string user = "ann", string parent = null)
        {
            string id = client.CreateJob(type);
            client.ScheduleJob(id, user, new[] { "input" }, new[] { "part.step" }, parent);
            return id;
        }

        [Fact]
        public void ScheduledJobIsCheckedOutAndRunsToItsEnd()
        {
            string parent = client.CreateJob(type);
            string id = ScheduledJob("bob", parent);
            Assert.Equal(JobStatusEnum.Scheduled, client.get_JobStatus(id));
            // The parent was only created, not scheduled, so the child is the one checked out; a
            // second checkout finds no scheduled job of this type left and answers an empty
            // string.
            Assert.Equal(id, client.CheckForJob(type));
            Assert.Equal("", client.CheckForJob(type));
            Assert.Equal(JobStatusEnum.Running, client.get_JobStatus(id));
            Assert.Equal(("bob", parent, type), (client.get_UserID(id), client.get_ParentJobID(id), client.get_JobType(id)));

            client.set_JobProgress(id, 40);
            Assert.Equal(40, client.get_JobProgress(id));
            string[] ids = { id };
            int[] status = new int[1], progress = new int[1];
            client.GetJobsInfo(ref ids, ref status, ref progress);
            Assert.Equal(((int)JobStatusEnum.Running, 40), (status[0], progress[0]));

            client.set_JobStatus(id, JobStatusEnum.Completed);
            Assert.Equal(JobStatusEnum.Completed, client.get_JobStatus(id));
            string scheduled, completed;
            client.GetJobTimes(id, out scheduled, out completed);
            // Setting Completed must stamp a completed time no earlier than the scheduled time
            // that ScheduleJob stamped.
            Assert.True(DateTime.Parse(completed) >= DateTime.Parse(scheduled));
        }

        [Fact]
        public void PropertiesAreSetAndReadBack()
        {
            string id = ScheduledJob();
            client.SetJobProperties(id, new[] { "a", "b" }, new[] { "1", "2" });
            client.SetJobProperty(id, "b", "3");
            string value;
            client.GetJobProperty(id, "input", out value);
            Assert.Equal("part.step", value);

            string[] names = { "a", "b", "missing" }, values;
            client.GetJobProperties(id, ref names, out values);
            // A name the job lacks reads back as null rather than failing.
            Assert.Equal(new[] { "1", "3", null }, values);
            // With null names the call hands back every property name, so b's value is found by
            // its index among them.
            names = null;
            client.GetJobProperties(id, ref names, out values);
            Assert.Equal("3", values[Array.IndexOf(names, "b")]);
        }

        [Fact]
        public void JobsAreFoundByUserParentStatusAndTime()
        {
            // The status count covers jobs of all types, so only its change by one is checked.
            int created = client.QueryJobsByStatus(JobStatusEnum.Created);
            string parent = client.CreateJob(type);
            Assert.Equal(created + 1, client.QueryJobsByStatus(JobStatusEnum.Created));
            DateTime before = DateTime.UtcNow;
            string first = ScheduledJob("cy", parent), second = ScheduledJob("cy", parent);
            ScheduledJob("dee");
            Assert.Equal(first + "," + second, client.GetUserJobs("cy", type));
            Assert.Equal(new[] { first, second }, client.GetChildJobIDs(parent));

            string[] found;
            object[] names, values;
            client.QueryJobs(type, null, JobStatusEnum.Scheduled, "cy", before, DateTime.UtcNow.AddMinutes(1), out found, out names, out values);
            Assert.Equal(new[] { first, second }, found);
            Assert.Contains("part.step", (string[])values[0]);
            // Found IDs follow the server's order, not the order given: the parent was created
            // before the second job.
            client.QueryJobs(type, new[] { second, parent }, null, null, null, null, out found, out names, out values);
            Assert.Equal(new[] { parent, second }, found);
            // An AfterTime of now excludes every job: the scheduled jobs were stamped earlier, and
            // the parent, never scheduled, has no time to compare.
            client.QueryJobs(type, null, null, null, DateTime.UtcNow, null, out found, out names, out values);
            Assert.Empty(found);
        }

        [Fact]
        public void AbortedJobIsPurgableInItsWindow()
        {
            string id = ScheduledJob();
            ScheduledJob();
            Assert.True(client.AbortJob(id));
            Assert.Equal(JobStatusEnum.Aborted, client.get_JobStatus(id));

            string[] props = { "input", "dssp_userid" };
            // A window of 0 to 1 days holds the job just aborted, aged about 0 days; the other job
            // never ended, has no completed time and never matches. props comes back as one value
            // per name, in the order of the names.
            Assert.Equal(new[] { id }, client.GetPurgableJobs(type, ref props, 0, 1));
            Assert.Equal(new[] { "part.step", "ann" }, props);
            props = new[] { "input" };
            // The same job, under a day old, falls outside a window that starts at 1 day.
            Assert.Empty(client.GetPurgableJobs(type, ref props, 1, 30));
        }

        [Fact]
        public void PlatformCallsAnswerFromTheServer()
        {
            string message;
            Assert.True(client.CheckOnline(out message));
            Assert.Equal("online", message);
            Assert.True(client.ReportStatus(2, 8, "node-1"));
            Assert.Equal(PlatformStatusEnum.Degraded, client.CheckPlatformStatus("Upload", "E42", out message));
            Assert.Equal("Uploads are slow", message);

            string path;
            Assert.True(client.IsUpdateAvailable("Solver", out path));
            Assert.Equal("Builds/Solver/1.2", path);
            // There is no record for Nothing, so the server's 404 turns into false instead of an
            // exception.
            Assert.False(client.IsUpdateAvailable("Nothing", out path));
        }

        [Fact]
        public void ClientVersionIsCheckedAgainstTheServers()
        {
            // With 1.1 configured the answer is Outdated, so the server's minimum is at most 1.1
            // and its current above it; 1.2 being Valid and 0.9 Invalid bound them further.
            Assert.Equal(JobClientValidityEnum.Outdated, client.CheckValid());
            Assert.True(client.IsValid());
            try
            {
                foreach (var (version, validity) in new[] { ("1.2", JobClientValidityEnum.Valid), ("0.9", JobClientValidityEnum.Invalid), ("", JobClientValidityEnum.Invalid) })
                {
                    sConfig.set_AppSetting("JobClientVersion", version);
                    Assert.Equal(validity, new JobClient().CheckValid());
                }
                Assert.False(new JobClient().IsValid());
            }
            finally
            {
                sConfig.set_AppSetting("JobClientVersion", "1.1");
            }
        }

        [Fact]
        public void ProductionIsTheBuildWithNoPreReleasePart()
        {
            // Only a '-' in the build number makes it a staging build; 2.1.0-beta has one.
            Assert.True(client.IsProduction("2.1.0,HydrogenV2"));
            Assert.False(client.IsProduction("2.1.0-beta,Hydrogen"));
        }

        [Fact]
        public void LastErrorIsTheStatusOfTheLastCallsFailedRequest()
        {
            string value;
            S3Exception e = Assert.Throws<S3Exception>(() => client.GetJobProperty(Guid.NewGuid().ToString(), "input", out value));
            Assert.StartsWith("no record", e.Message);
            Assert.Equal(404, client.LastError);
            client.CreateJob(type);
            // A later call that succeeds clears the status back to 0.
            Assert.Equal(0, client.LastError);
        }

        [Fact]
        public void BadArgumentsAreRefused()
        {
            Assert.Throws<ArgumentException>(() => client.get_JobStatus("not-a-job"));
            // Two names with one value must be refused as an ArgumentException.
            Assert.Throws<ArgumentException>(() => client.SetJobProperties(client.CreateJob(type), new[] { "a", "b" }, new[] { "1" }));
        }

        [Fact]
        public void RedirectNamesTheServerInStorage()
        {
            // The redirect folder's file, readable by all, names the server: a host name with ec2 in it
            // that reaches this machine.
            string redirect = Guid.NewGuid().ToString();
            using (HttpClient storage = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5055/") })
            {
                storage.Send(new HttpRequestMessage(HttpMethod.Put, "redirects")).EnsureSuccessStatusCode();
                HttpRequestMessage file = new HttpRequestMessage(HttpMethod.Put, "redirects/Builds/" + redirect + "/ec2@" + Server) { Content = new StringContent("") };
                file.Headers.Add("x-amz-acl", "public-read");
                storage.Send(file).EnsureSuccessStatusCode();
            }
            sConfig.set_AppSetting("StorageServer", "http://127.0.0.1:5055");
            sConfig.set_AppSetting("StorageBucket", "redirects");
            // Port 1 reaches no server, so CreateJob succeeding proves the client took the address
            // named in storage.
            sConfig.set_AppSetting("DatabaseServer", "127.0.0.1:1");
            try
            {
                sConfig.set_AppSetting("DatabaseServerRedirect", redirect);
                Assert.True(Guid.TryParse(new JobClient().CreateJob(type), out _));
                // A redirect folder that holds no file gives the client no server, and creating a
                // job must fail.
                sConfig.set_AppSetting("DatabaseServerRedirect", "missing");
                Assert.ThrowsAny<Exception>(() => new JobClient().CreateJob(type));
            }
            finally
            {
                sConfig.set_AppSetting("DatabaseServerRedirect", "");
                sConfig.set_AppSetting("DatabaseServer", Server);
            }
        }
    }
}
