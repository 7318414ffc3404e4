/*
 * Checks the calendar, contact and archive upload services against a FakeServer. For ICS and VCF,
 * the file is sent as the raw body with parameters in the query, and the server's text is
 * returned. For archives, the file is sent as a multipart attach part and the first fileKey of a
 * JSON answer is returned.
 */
using GarlaRo.Common;
using GarlaRo.Core;
using Xunit;

namespace GarlaRo.Tests
{
    public class UploadTests : ServerTest
    {
        /// <summary>
        /// The smallest calendar and vCard files, used only as bodies to compare against what the
        /// server received.
        /// </summary>
        private const string ICS = "BEGIN:VCALENDAR\nBEGIN:VEVENT\nEND:VEVENT\nEND:VCALENDAR\n";

        private const string VCF = "BEGIN:VCARD\nFN:A\nEND:VCARD\n";

        [Fact]
        public void UploadICS()
        {
            Serve("success: 1 events imported");
            Assert.Equal("success: 1 events imported", CalendarService.Instance.UploadICS(User, "5", TempFile("cal.ics", ICS)));
            Assert.Equal("/api/calendar", Server.Last.Path);
            // Only the filename's ending is checked, because TempFile passes the full temp path.
            Assert.Equal("new", Server.Last.Query["mode"]);
            Assert.Equal("5", Server.Last.Query["zuid"]);
            Assert.EndsWith("cal.ics", Server.Last.Query["filename"]);
            Assert.Equal(ICS, Server.Last.Body);
        }

        [Fact]
        public void UploadVCF()
        {
            Serve("success: 1 contacts imported");
            Assert.Equal("success: 1 contacts imported", ContactService.Instance.UploadVCF(User, null, TempFile("people.vcf", VCF)));
            Assert.Equal("/api/contacts", Server.Last.Path);
            Assert.EndsWith("people.vcf", Server.Last.Query["filename"]);
            Assert.Equal(VCF, Server.Last.Body);
        }

        [Fact]
        public void AnUploadAnsweredWithoutSuccessThrows()
        {
            // The single answer repeats, so both the calendar and the contact upload see a reply
            // without "success" and throw.
            Serve("failure: no events");
            Assert.Throws<GarlaRoException>(() => CalendarService.Instance.UploadICS(User, null, TempFile("cal.ics", ICS)));
            Assert.Throws<GarlaRoException>(() => ContactService.Instance.UploadVCF(User, null, TempFile("people.vcf", VCF)));
        }

        [Fact]
        public void UploadArchiveFileSendsTheFileAsTheAttachPart()
        {
            // The answer lists two file keys, and only the first is returned.
            Serve("[{\"fileKey\":\"k1\"},{\"fileKey\":\"k2\"}]");
            Assert.Equal("k1", ZMUploadService.Instance.UploadArchiveFile(User, TempFile("box.zip", "message bytes")));
            Assert.Equal("Evdeza-oauthtoken tok", Server.Last.Headers["Authorization"]);
            Assert.Contains("name=\"attach\"; filename=\"box.zip\"", Server.Last.Body);
            // The file's bytes must be followed by CRLF and the next boundary marker.
            Assert.Contains("message bytes\r\n--", Server.Last.Body);
        }
    }
}
