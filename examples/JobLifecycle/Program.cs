// One job's life against the job server that App.config names: create, schedule with properties,
// check out, set progress and status, read them back.
using FEAInterfaces;
using SaaSComponents;
using System;

JobClient client = new JobClient();
string jobID = client.CreateJob("Mesh");
client.ScheduleJob(jobID, "alice", new[] { "input", "quality" }, new[] { "bracket.step", "fine" }, null);
Console.WriteLine("checked out " + client.CheckForJob("Mesh") + ", status " + client.get_JobStatus(jobID));
client.set_JobProgress(jobID, 50);
client.set_JobStatus(jobID, JobStatusEnum.Completed);
string quality;
client.GetJobProperty(jobID, "quality", out quality);
string scheduled, completed;
client.GetJobTimes(jobID, out scheduled, out completed);
Console.WriteLine("job " + jobID + " of " + client.get_UserID(jobID) + ": quality " + quality + ", progress "
                  + client.get_JobProgress(jobID) + ", status " + client.get_JobStatus(jobID)
                  + ", scheduled " + scheduled + ", completed " + completed);
