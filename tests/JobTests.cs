/*
 * xUnit tests that drive the built sendsms through the shared Gateways fixture. They check its
 * exit code, the request the stub recorded and the result line written for each reference. They
 * also test library pieces directly: JSON decoding, satinPost posting, file upload and printing.
 * xUnit builds a new instance per test, so each test gets a fresh temporary folder for its result
 * files. Messages carry a fresh Guid marker, so Outbox finds this test's entry in the shared
 * outbox.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using Library;
using Xunit;

namespace Tests
{
    // What the framework gives where no proxy is set: GetProxy answers null.
    class NoProxy : IWebProxy
    {
        public ICredentials Credentials { get; set; }
        public Uri GetProxy(Uri destination) => null;
        public bool IsBypassed(Uri host) => true;
    }

    /// <summary>
    /// IClassFixture makes xUnit create one Gateways for the whole class and pass it to each
    /// instance, so the stub starts only once.
    /// </summary>
    public class JobTests : IClassFixture<Gateways>
    {
        readonly Gateways gateways;
        readonly string folder = Directory.CreateTempSubdirectory("sendsms").FullName;

        public JobTests(Gateways gateways)
        {
            this.gateways = gateways;
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            var run = gateways.Run(folder, "help");
            Assert.Equal(0, run.code);
            // The usage text comes from the parameter table, and even a help run writes a result
            // line, here under reference 0.
            Assert.Contains("number to send from (ignored for exetel)", run.output);
            Assert.Contains("|result=0|meaning=success|", Gateways.Line(folder, 0));
        }

        [Theory]
        [InlineData("smsbroadcast", "to", "0400000000", 1, "OK: 0400000000: {0}")]
        [InlineData("exetel", "mobilenumber", "0400000000", 1, "Success")]
        [InlineData("phone", "message", "sms:0400000000", 1, "Success {{{0}}}")]
        [InlineData("smsserver", "message", "sms:0400000000", 1, "Success {{{0}}}")]
        [InlineData("smsserver-old", "message", "sms:0400000000", 1, "Success {{{0}}}")]
        public void SendsThroughEachType(string type, string field, string number, int code, string meaning)
        {
            string text = "Hello " + Guid.NewGuid();
            var run = gateways.Run(folder, "id=demo", "password=secret", "to=(04) 0000-0000", "message=" + text, "type=" + type);
            JsonElement sent = gateways.Outbox(text);
            Assert.Equal(code, run.code);
            Assert.Equal(number, sent.GetProperty("fields").GetProperty(field).GetString());
            Assert.Contains("|result=" + code + "|meaning=" + string.Format(meaning, sent.GetProperty("id")) + "|", Gateways.Line(folder, 0));
        }

        [Fact]
        public void SendsEachMessageOfACommandFile()
        {
            string marker = Guid.NewGuid().ToString();
            // Commands are |key=value| records, one per line except that a message may span lines;
            // ref names each result file, 21 and 22 here.
            File.WriteAllText(Path.Combine(folder, "commands.txt"),
                "|ref=21|to=0411 111 111|message=First " + marker + "\nsecond line|\n|ref=22|to=0422222222|message=Second " + marker + "|\n");
            var run = gateways.Run(folder, "id=demo", "password=secret", "command=commands.txt");
            Assert.Equal(1, run.code);
            // The message that spans two lines reaches the gateway wrapped in double quotes with
            // its newline kept.
            Assert.Equal("\"First " + marker + "\nsecond line\"", gateways.Outbox("First " + marker).GetProperty("fields").GetProperty("message").GetString());
            Assert.Equal("0422222222", gateways.Outbox("Second " + marker).GetProperty("fields").GetProperty("mobilenumber").GetString());
            Assert.Contains("|result=1|meaning=Success|", Gateways.Line(folder, 21));
            Assert.Contains("|to=0422222222|message=Second " + marker + "|", Gateways.Line(folder, 22));
        }

        [Theory]
        [InlineData("to=0400000000", 500, "parameter id is mandatory")]
        [InlineData("id=demo to=04abc message=Hi", 1001, "SMS Send Failed")]
        [InlineData("id=demo type=smsserver to=04abc message=Hi", 1003, "invalid number 04abc")]
        [InlineData("id=demo command=missing.txt", 501, "File missing.txt does not exist")]
        public void ReportsEachFailure(string args, int code, string meaning)
        {
            var run = gateways.Run(folder, args.Split(' '));
            // Only the low byte of the code is compared, because a process exit status on Unix
            // keeps 8 bits: 1001 & 255 is 233 and 500 & 255 is 244.
            Assert.Equal(code & 255, run.code & 255);
            Assert.Contains("|result=" + code + "|meaning=" + meaning + "|", Gateways.Line(folder, 0));
            // The same meaning must also be written to sms-send.txt in the run folder.
            Assert.Contains(meaning, File.ReadAllText(Path.Combine(folder, "sms-send.txt")));
        }

        [Fact]
        public void JsonDecodeGivesTheTypesTheCallersCast()
        {
            // Covers each shape callers cast: strings, integral numbers as double, nested arrays
            // and objects, true, and null kept as a present key.
            Hashtable reply = (Hashtable)JSON.JsonDecode("{\"id\":\"7\",\"failure\":0,\"list\":[1.5,{\"ok\":true}],\"none\":null}");
            Assert.Equal("7", (string)reply["id"]);
            Assert.Equal(0.0, (double)reply["failure"]);
            ArrayList list = (ArrayList)reply["list"];
            Assert.Equal(1.5, (double)list[0]);
            Assert.True((bool)((Hashtable)list[1])["ok"]);
            Assert.True(reply.ContainsKey("none"));
            Assert.Null(reply["none"]);
            // Non-JSON text such as an HTML error page decodes to null rather than throwing.
            Assert.Null(JSON.JsonDecode("<html>Server Error</html>"));
        }

        [Fact]
        public void PostSendsTheRecordOrHandsOnTheFailure()
        {
            string marker = Guid.NewGuid().ToString();
            List<string> logged = new List<string>();
            satinPost record = new satinPost();
            record.add("record_type", "job");
            record.add("note", marker);
            // post reads its credentials from these variables, and the recorded Authorization
            // header must be their Basic encoding.
            Environment.SetEnvironmentVariable("SATIN_USERNAME", "demo");
            Environment.SetEnvironmentVariable("SATIN_PASSWORD", "secret");
            Assert.Equal(0, record.post(logged.Add));
            JsonElement sent = gateways.Outbox(marker);
            Assert.Equal("job", sent.GetProperty("fields").GetProperty("record_type").GetString());
            // The recorded server is the portal address, so the request reaches the stub through
            // the default proxy rather than directly.
            Assert.Equal("https://ticket.example", sent.GetProperty("server").GetString());
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("demo:secret")), sent.GetProperty("authorization").GetString());
            Assert.Empty(logged);

            // A machine with no proxy: the request goes straight to the portal, which can't be reached here.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new NoProxy();
            // With no proxy the portal can't be reached and post returns 500; finally restores the
            // proxy even when the assertion fails.
            try { Assert.Equal(500, record.post(logged.Add)); }
            finally { WebRequest.DefaultWebProxy = proxy; }

            satinPost untyped = new satinPost();
            untyped.add("note", marker);
            // A record without record_type returns 1 and passes "Failed:record_type missing" to
            // the callback; Single also shows that the earlier 500 logged nothing.
            Assert.Equal(1, untyped.post(logged.Add));
            Assert.Equal("Failed:record_type missing", Assert.Single(logged));
        }

        [Fact]
        public void PostfileStoresTheFileUnderItsSite()
        {
            string file = Path.Combine(folder, "report.txt");
            // The file's content is this test's unique folder path, so the copy found under site7
            // can only come from this upload.
            File.WriteAllText(file, folder);
            Assert.Equal(0, new satinPost().postfile(file, "site7"));
            Assert.Equal(folder, File.ReadAllText(Path.Combine(gateways.Folder, "site7", "report.txt")));
        }

        [Fact]
        public void PrintWritesTheTemplates()
        {
            satinPost record = new satinPost();
            // Every field holds print_test, which gives the table and the .sql file read below
            // their name; name and phone become columns.
            foreach (string field in new[] { "record_type", "action", "name", "phone" })
                record.add(field, "print_test");
            Assert.Equal(0, record.print());
            // Line endings are normalised to \n so the expected text matches whichever endings
            // print writes.
            string sql = File.ReadAllText(@"c:\satin\sql\print_test.sql").Replace("\r\n", "\n");
            Assert.Contains("`id` int(11) NOT NULL AUTO_INCREMENT,\n`name` varchar(32) NOT NULL,\n`phone` varchar(32) NOT NULL,\n`changed`", sql);
            Assert.Contains("INSERT INTO  `print_test`(`name`,`phone`) ", sql);
            // Five pieces from Split means four <TableRow> markers in the output.
            Assert.Equal(5, sql.Split("<TableRow>").Length);
        }
    }
}
