/*
 * Checks each GarlaRoService call against a FakeServer. Each test checks the mode and parameters
 * the call sends, and how it parses the answer. Most answers are colon-separated KEY=VALUE lines
 * after a STATUS field, and inside a value, lists use commas and pairs use '|'. Most calls post a
 * urlencoded form. MigrateNotes and MigrateTask put their parameters in the query string and send
 * the file as the raw body. The bulk folder call exchanges JSON.
 */
using System.Collections.Generic;
using GarlaRo.Common;
using Xunit;

namespace GarlaRo.Tests
{
    public class GarlaRoServiceTests : ServerTest
    {
        [Fact]
        public void GetCurrentUserZuid()
        {
            // The trailing CRLF must not end up in the returned ZUID.
            Serve("STATUS=success:ZUID=42\r\n");
            Assert.Equal("42", Service.GetCurrentUserZuid(User));
            Assert.Equal("getCurrentUserZuid", Form("mode"));
        }

        [Fact]
        public void VerifyEmailAndGetZuid()
        {
            // Each RESULT entry is email|zuid. The -1 is kept as a string, not treated as an
            // error.
            Serve("STATUS=SUCCESS:RESULT=a@x.test|7,b@x.test|-1");
            var zuids = Service.VerifyEmailAndGetZuid(User, new[] { "a@x.test", "b@x.test" });
            Assert.Equal("verifyUsersList", Form("mode"));
            Assert.Equal("a@x.test,b@x.test", Form("ulist"));
            // The addresses are joined with commas into a single ulist field.
            Assert.Equal(new Dictionary<string, string> { { "a@x.test", "7" }, { "b@x.test", "-1" } }, zuids);
        }

        [Fact]
        public void GetDomainListAndSetIsAdmin()
        {
            // A successful answer sets isOrgAdmin to true and parses USERLIMIT into userLimit.
            Serve("STATUS=SUCCESS:DOMAINS=a.com,b.com:USERLIMIT=25");
            int userLimit = 0;
            bool isOrgAdmin = false;
            Assert.Equal(new[] { "a.com", "b.com" }, Service.GetDomainListAndSetIsAdmin(User, ref userLimit, ref isOrgAdmin));
            Assert.Equal("getDomainList", Form("mode"));
            Assert.Equal(25, userLimit);
            Assert.True(isOrgAdmin);
        }

        [Fact]
        public void StartMigration()
        {
            Serve("STATUS=success:TASKID=t1");
            // The success answer is used by the first call and then dequeued. The 500 answer
            // repeats, so the second identical call has to throw.
            Server.Answer(500, "down");
            Assert.Equal("t1", Service.StartMigration(User, "5", "j1", 99));
            Assert.Equal("startPSTMigration", Form("mode"));
            Assert.Equal("j1", Form("jobId"));
            Assert.Equal("99", Form("scheduledTime"));
            Assert.Equal("5", Form("zuid"));
            Assert.Throws<GarlaRoException>(() => Service.StartMigration(User, "5", "j1", 99));
        }

        [Fact]
        public void StartPersonalArchiveMigration()
        {
            Serve("STATUS=success:TASKID=t2");
            Server.Answer(500, "down");
            // A null zuid is allowed, and the bool is sent using .NET's "True" spelling.
            Assert.Equal("t2", Service.StartPersonalArchiveMigration(User, null, "j1", 99, "box", "zip", true));
            Assert.Equal("startPersonalArchiveImport", Form("mode"));
            Assert.Equal("box", Form("archiveName"));
            Assert.Equal("zip", Form("archiveType"));
            Assert.Equal("True", Form("isAdminImport"));
            Assert.Throws<GarlaRoException>(() => Service.StartPersonalArchiveMigration(User, null, "j1", 99, "box", "zip", true));
        }

        [Fact]
        public void GetFailedPSTEntries()
        {
            // Entries are id|name, but the result is keyed by file name, with the id as the value.
            Serve("STATUS=success:JOBID=j1:HASFAILED=true:ENTRIES=7|box.pst,8|old.pst");
            var failed = Service.GetFailedPSTEntries(User, "j1", null);
            Assert.Equal("getFailedPSTEntries", Form("mode"));
            Assert.Equal("j1", Form("jobId"));
            Assert.Equal(new Dictionary<string, string> { { "box.pst", "7" }, { "old.pst", "8" } }, failed);
        }

        [Fact]
        public void GetJobIdAndImportIdWithAFileKey()
        {
            Serve("STATUS=success:JOBID=j9:IMPORTID=i3");
            // Passing a file key sends fileSource "1", and a null job id sends no jobId field at
            // all.
            Assert.Equal(new[] { "j9", "i3" }, Service.GetJobIdAndImportId(User, null, null, "box.zip", 12, "key1"));
            Assert.Equal("addPSTEntry", Form("mode"));
            Assert.Equal("box.zip", Form("fileName"));
            Assert.Equal("12", Form("currFolderId"));
            Assert.Equal("key1", Form("fileKey"));
            Assert.Equal("1", Form("fileSource"));
            Assert.Null(Form("jobId"));
        }

        [Fact]
        public void GetMessageCount()
        {
            // COUNTS is a bracketed list of folderId=a|b. Each folder id maps to its two numbers,
            // which are kept as strings.
            Serve("STATUS=success:COUNTS=[12=5|3,14=0|0]");
            var counts = Service.GetMessageCount(User, null, "j1");
            Assert.Equal("getMsgCount", Form("mode"));
            Assert.Equal(new[] { "5", "3" }, counts[12]);
            Assert.Equal(new[] { "0", "0" }, counts[14]);
        }

        [Fact]
        public void MigrateNotes()
        {
            // TASKID is parsed to an int, and the CSV arrives unchanged as the request body.
            Serve("STATUS=success:TASKID=42");
            string csv = TempFile("notes.csv", "title,body\nfirst,one\n");
            Assert.Equal(42, Service.MigrateNotes(User, "5", csv));
            Assert.Equal("migrateNotes", Server.Last.Query["mode"]);
            Assert.Equal("5", Server.Last.Query["zuid"]);
            // The file name is sent as given, which here is the full temp path, so only its end is
            // checked.
            Assert.EndsWith("notes.csv", Server.Last.Query["fileName"]);
            Assert.Equal("title,body\nfirst,one\n", Server.Last.Body);
        }

        [Fact]
        public void MigrateTask()
        {
            Serve("STATUS=success:TASKID=43");
            string csv = TempFile("tasks.csv", "subject\ncall\n");
            Assert.Equal(43, Service.MigrateTask(User, null, csv));
            Assert.Equal("migrateTask", Server.Last.Query["mode"]);
            Assert.Equal("subject\ncall\n", Server.Last.Body);
        }

        [Fact]
        public void HasMigrationCompleted()
        {
            Serve("STATUS=success:COMPLETED=true");
            Assert.True(Service.HasMigrationCompleted(User, null, "j1"));
            Assert.Equal("hasMigrationCompleted", Form("mode"));
            Assert.Equal("j1", Form("jobId"));
        }

        [Fact]
        public void GetNotesCount()
        {
            Serve("STATUS=success:TOTAL=3:MIGRATED=2");
            // The result is STATUS, TOTAL and MIGRATED, in that order.
            Assert.Equal(new[] { "success", "3", "2" }, Service.GetNotesCount(User, null, "1000"));
            Assert.Equal("getNotesMigrationStatus", Form("mode"));
            Assert.Equal("1000", Form("scheduleTime"));
        }

        [Fact]
        public void GetTaskCount()
        {
            Serve("STATUS=success:TOTAL=4:MIGRATED=1");
            Assert.Equal(new[] { "success", "4", "1" }, Service.GetTaskCount(User, null, "1000"));
            Assert.Equal("getTaskMigrationStatus", Form("mode"));
        }

        [Fact]
        public void CheckAndAddFolder()
        {
            Serve("STATUS=success:FOLDERID=77");
            Assert.Equal("77", Service.CheckAndAddFolder(User, null, "Inbox", "10"));
            Assert.Equal("checkAndAddFolder", Form("mode"));
            Assert.Equal("Inbox", Form("foldername"));
            Assert.Equal("10", Form("parentfolderid"));
        }

        [Fact]
        public void CheckAndAddFolders()
        {
            // This call answers in JSON. The folder paths go out as a JSON array inside the
            // folderPaths form field.
            Serve("{\"status\":\"success\",\"result\":{\"A/B\":5,\"C\":6}}");
            var folders = Service.CheckAndAddFolders(User, 0, new[] { "A/B", "C" });
            Assert.Equal("bulkCheckAndAddFolder", Form("mode"));
            // A zuid of 0 is still sent here as "0", unlike StartMigration in ServiceRuleTests.
            Assert.Equal("0", Form("zuid"));
            Assert.Equal(new[] { "A/B", "C" }, Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(Form("folderPaths")));
            Assert.Equal(new Dictionary<string, long> { { "A/B", 5 }, { "C", 6 } }, folders);
        }

        [Fact]
        public void IsUDSEnabled()
        {
            Serve("STATUS=success:UDS=true:CLUSTER=c1");
            // The result is a two-item object array, holding the UDS flag as a bool and the
            // cluster name.
            Assert.Equal(new object[] { true, "c1" }, Service.IsUDSEnabled(User));
            Assert.Equal("isUseUDSServer", Form("mode"));
        }

        [Fact]
        public void IsZMUDFSEnabled()
        {
            Serve("STATUS=success:ZMUDFS=true");
            Assert.True(Service.IsZMUDFSEnabled(User));
            Assert.Equal("isUseZMUDFSServer", Form("mode"));
        }
    }
}
