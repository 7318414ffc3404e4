// STAND-IN: the migration server's side of the stand-in server (see Program.cs).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using GarlaRo.Common;

namespace GarlaRo.StandIn
{
    public partial class StandInServer
    {
        private class Entry
        {
            public long Id;
            public string FileName;
            public long FolderId;
            public string FileKey;
            public int Imported;
            public bool Failed;
        }

        private class Job
        {
            public long Id;
            public bool Completed;
            public List<Entry> Entries = new List<Entry>();
        }

        private class CsvUpload
        {
            public long Zuid;
            public string Mode;
            public long Time;
            public List<string> Rows;
        }

        /// <summary>
        /// Folder ids by "zuid/parent id/name".
        /// </summary>
        private readonly Dictionary<string, long> folders = new Dictionary<string, long>();

        /// <summary>
        /// Uploaded files by file key.
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        private readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();

        private readonly List<CsvUpload> csvUploads = new List<CsvUpload>();

        private string Migration(string path, NameValueCollection fields, byte[] body, string contentType)
        {
            if (path == "/api/upload")
            {
                return Upload(body, contentType);
            }
            // A request without a zuid, or with one of zero, acts for the signed-in user.
            long zuid = users[conf["user_email"]];
            string zuidText = fields["zuid"];
            if (!string.IsNullOrEmpty(zuidText) && zuidText != "0")
            {
                long.TryParse(zuidText, out zuid);
                if (!users.ContainsValue(zuid))
                {
                    return Failure("Invalid zuid");
                }
            }
            switch (path)
            {
                case "/api/migration":
                    return MigrationMode(fields["mode"], zuid, fields, body);
                case "/api/calendar":
                    int events = CountOf(body, "BEGIN:VEVENT");
                    return events > 0 ? "success: " + events + " events imported" : "failure: no events";
                case "/api/contacts":
                    int contacts = CountOf(body, "BEGIN:VCARD");
                    return contacts > 0 ? "success: " + contacts + " contacts imported" : "failure: no contacts";
                default:
                    return null;
            }
        }

        private string MigrationMode(string mode, long zuid, NameValueCollection fields, byte[] body)
        {
            Job job;
            jobs.TryGetValue(fields["jobId"] ?? "", out job);
            switch (mode)
            {
                case "getCurrentUserZuid":
                    return "STATUS=success:ZUID=" + zuid;
                case "verifyUsersList":
                    return "STATUS=SUCCESS:RESULT=" + string.Join(",", fields["ulist"].Split(',').Select(email => email + "|" + (users.ContainsKey(email) ? users[email] : -1)));
                case "getDomainList":
                    return conf["org_admin"] == "true" ? "STATUS=SUCCESS:DOMAINS=" + conf["domains"] + ":USERLIMIT=" + conf["user_limit"] : "STATUS=ERROR:CODE=403:REASON=Invalid Org admin";
                case "checkAndAddFolder":
                    string folderName = fields["foldername"];
                    if (string.IsNullOrEmpty(folderName))
                    {
                        return Failure("Folder name is empty");
                    }
                    return "STATUS=success:FOLDERID=" + Folder(zuid, fields["parentfolderid"], folderName);
                case "bulkCheckAndAddFolder":
                    var result = new Dictionary<string, long>();
                    foreach (string folderPath in JSON.Deserialize<string[]>(fields["folderPaths"]))
                    {
                        string parent = null;
                        foreach (string name in folderPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            long folderId = Folder(zuid, parent, name);
                            parent = folderId.ToString();
                            result[folderPath] = folderId;
                        }
                    }
                    return JSON.Serialize(new { status = "success", result = result });
                case "addPSTEntry":
                    string fileKey = fields["fileKey"];
                    if (string.IsNullOrEmpty(fields["jobId"]))
                    {
                        job = new Job { Id = NextId() };
                        jobs[job.Id.ToString()] = job;
                    }
                    if (job == null)
                    {
                        return Failure("Invalid jobId");
                    }
                    if (fileKey != null && !files.ContainsKey(fileKey))
                    {
                        return Failure("Invalid fileKey");
                    }
                    var entry = new Entry { Id = NextId(), FileName = fields["fileName"], FolderId = long.Parse(fields["currFolderId"]), FileKey = fileKey };
                    job.Entries.Add(entry);
                    return "STATUS=success:JOBID=" + job.Id + ":IMPORTID=" + entry.Id;
                case "migrateNotes":
                case "migrateTask":
                    var rows = Encoding.UTF8.GetString(body).Split('\n').Skip(1).Select(row => row.TrimEnd('\r')).Where(row => row.Trim().Length > 0).ToList();
                    if (rows.Count == 0)
                    {
                        return Failure("No rows");
                    }
                    csvUploads.Add(new CsvUpload { Zuid = zuid, Mode = mode, Time = DateTimeUtl.GetCurrentUnixTimeStamp(), Rows = rows });
                    return "STATUS=success:TASKID=" + NextId();
                case "getNotesMigrationStatus":
                    return CsvStatus(zuid, "migrateNotes", long.Parse(fields["scheduleTime"]));
                case "getTaskMigrationStatus":
                    return CsvStatus(zuid, "migrateTask", long.Parse(fields["scheduleTime"]));
                case "isUseUDSServer":
                    return "STATUS=success:UDS=" + conf["uds"] + ":CLUSTER=" + conf["cluster"];
                case "isUseZMUDFSServer":
                    return "STATUS=success:ZMUDFS=" + conf["zmudfs"];
                case "startPSTMigration":
                case "startPersonalArchiveImport":
                case "hasMigrationCompleted":
                case "getMsgCount":
                case "getFailedPSTEntries":
                    return job == null ? Failure("Invalid jobId") : JobMode(mode, job);
                default:
                    return Failure("Unknown mode");
            }
        }

        private string JobMode(string mode, Job job)
        {
            switch (mode)
            {
                case "hasMigrationCompleted":
                    return "STATUS=success:COMPLETED=" + job.Completed.ToString().ToLower();
                case "getMsgCount":
                    return "STATUS=success:COUNTS=[" + string.Join(",", job.Entries.GroupBy(e => e.FolderId).Select(g => g.Key + "=" + g.Sum(e => e.Imported) + "|" + g.Count(e => e.Failed))) + "]";
                case "getFailedPSTEntries":
                    var failed = job.Entries.Where(e => e.Failed).ToList();
                    return "STATUS=success:JOBID=" + job.Id + ":HASFAILED=" + (failed.Count > 0).ToString().ToLower() + ":ENTRIES=" + string.Join(",", failed.Select(e => e.Id + "|" + e.FileName));
                default:
                    Run(job);
                    return "STATUS=success:TASKID=" + NextId();
            }
        }

        /// <summary>
        /// Each file of an entry's zip archive is imported as one message into the entry's folder;
        /// an entry with no readable zip fails.
        /// </summary>
        private void Run(Job job)
        {
            foreach (var entry in job.Entries)
            {
                entry.Imported = 0;
                entry.Failed = entry.FileKey == null;
                if (entry.FileKey == null)
                {
                    continue;
                }
                try
                {
                    using (var zip = new ZipArchive(new MemoryStream(files[entry.FileKey])))
                    {
                        entry.Imported = zip.Entries.Count(e => !e.FullName.EndsWith("/"));
                    }
                }
                catch (InvalidDataException)
                {
                    entry.Failed = true;
                }
            }
            job.Completed = true;
        }

        private long Folder(long zuid, string parentId, string name)
        {
            string key = zuid + "/" + parentId + "/" + name;
            if (!folders.ContainsKey(key))
            {
                folders[key] = NextId();
            }
            return folders[key];
        }

        private string CsvStatus(long zuid, string mode, long scheduleTime)
        {
            var rows = csvUploads.Where(u => u.Zuid == zuid && u.Mode == mode && u.Time >= scheduleTime).SelectMany(u => u.Rows).ToList();
            return "STATUS=success:TOTAL=" + rows.Count + ":MIGRATED=" + rows.Count(row => row.Split(',')[0].Trim(' ', '"').Length > 0);
        }

        /// <summary>
        /// Keeps the bytes of the multipart body's "attach" part under a new file key.
        /// </summary>
        private string Upload(byte[] body, string contentType)
        {
            string boundary = contentType.Substring(contentType.IndexOf("boundary=") + "boundary=".Length);
            int part = IndexOf(body, "name=\"attach\"", 0);
            if (part < 0)
            {
                throw new ArgumentException("No attach part");
            }
            // The part's headers end at a blank line, written with "\r\n" or "\n".
            int crlf = IndexOf(body, "\r\n\r\n", part);
            int lf = IndexOf(body, "\n\n", part);
            int start = lf >= 0 && (crlf < 0 || lf < crlf) ? lf + 2 : crlf + 4;
            int end = IndexOf(body, "\r\n--" + boundary, start);
            string fileKey = NewKey();
            files[fileKey] = body.Skip(start).Take(end - start).ToArray();
            return JSON.Serialize(new[] { new { fileKey = fileKey } });
        }

        private static string Failure(string message)
        {
            return "STATUS=failure:errmsg=" + message;
        }

        private static int CountOf(byte[] body, string text)
        {
            int count = 0;
            for (int index = IndexOf(body, text, 0); index >= 0; index = IndexOf(body, text, index + 1))
            {
                count++;
            }
            return count;
        }

        private static int IndexOf(byte[] data, string text, int from)
        {
            byte[] pattern = Encoding.UTF8.GetBytes(text);
            for (int i = Math.Max(from, 0); i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
