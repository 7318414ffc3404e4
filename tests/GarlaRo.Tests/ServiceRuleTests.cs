/*
 * Checks how GarlaRoService handles error answers, non-2xx statuses and bad arguments. It also
 * checks that turning on ResilientInvoker makes a failed call run again.
 */
using System.Net;
using GarlaRo.Common;
using GarlaRo.Common.ResilienceFactory;
using Xunit;

namespace GarlaRo.Tests
{
    public class ServiceRuleTests : ServerTest
    {
        [Fact]
        public void GetDomainListAndSetIsAdminReadsTheErrorAnswers()
        {
            // Three answers are queued: a 403 error status, a 500 error status, and an HTTP 401
            // that repeats. With the 403, the first call clears isOrgAdmin without throwing. The
            // 500 yields "Invalid Response Format", and the 401 yields "User has not logged in
            // yet".
            Serve("STATUS=ERROR:CODE=403:REASON=Invalid Org admin", "STATUS=ERROR:CODE=500:REASON=Busy");
            Server.Answer(401, "");
            int userLimit = 0;
            bool isOrgAdmin = true;

            Service.GetDomainListAndSetIsAdmin(User, ref userLimit, ref isOrgAdmin);
            Assert.False(isOrgAdmin);
            Assert.Equal("Invalid Response Format", Assert.Throws<GarlaRoException>(() => Service.GetDomainListAndSetIsAdmin(User, ref userLimit, ref isOrgAdmin)).Message);
            Assert.Equal("User has not logged in yet", Assert.Throws<GarlaRoException>(() => Service.GetDomainListAndSetIsAdmin(User, ref userLimit, ref isOrgAdmin)).Message);
        }

        [Fact]
        public void ErrorAnswersAndBadArgumentsBecomeGarlaRoExceptions()
        {
            // The errmsg of a failure status becomes the exception message. A zuid of "0" is left
            // out of the form.
            Serve("STATUS=failure:errmsg=Invalid jobId");
            Assert.Equal("Invalid jobId", Assert.Throws<GarlaRoException>(() => Service.StartMigration(User, "0", "j1", 1)).Message);
            Assert.Null(Form("zuid"));

            // A non-numeric zuid and an empty address list both throw before any request is sent,
            // so only the first request is recorded.
            Assert.Throws<GarlaRoException>(() => Service.StartMigration(User, "abc", "j1", 1));
            Assert.Throws<GarlaRoException>(() => Service.VerifyEmailAndGetZuid(User, new string[0]));
            Assert.Single(Server.Requests);
        }

        [Fact]
        public void GetJobIdAndImportIdOnAnErrorStatusFailsTheUpload()
        {
            Server.Answer((int)HttpStatusCode.InternalServerError, "down");
            var e = Assert.Throws<GarlaRoException>(() => Service.GetJobIdAndImportId(User, null, "j1", "box.zip", 12));
            // An HTTP error status here is reported with the PST-upload error code as its message.
            Assert.Equal(GarlaRoException.ErrorCode.MIGRATION_PST_UPLOAD_FAILED.ToString(), e.Message);
        }

        [Fact]
        public void WithResilienceOnAFailedRealTimeCallIsRunAgain()
        {
            Serve("STATUS=failure:errmsg=busy", "STATUS=success:ZUID=42");
            // The invoker setting is static, so the finally block turns it off again. Otherwise
            // every later test would retry its failures.
            ResilientInvoker.SetEnabled(true);
            try
            {
                Assert.Equal("42", Service.GetCurrentUserZuid(User));
                Assert.Equal(2, Server.Requests.Count);
            }
            finally
            {
                ResilientInvoker.SetEnabled(false);
            }
        }
    }
}
