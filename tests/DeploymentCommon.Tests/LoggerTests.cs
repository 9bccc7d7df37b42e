/*
 * Checks Logger and JSON by reading back the log file they produce. Each logging test calls
 * SetApplicationName with a fresh name and expects output in "<temp>/<name>.log". Logger is used
 * through static members, so the assembly attribute turns off parallel test runs to keep tests
 * from writing into each other's logs.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeploymentCommon.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// Returns the log path the tests expect for the new name; the GUID suffix gives every call
        /// its own file.
        /// </summary>
        private static string StartLog()
        {
            string name = "DeploymentCommonTests_" + Guid.NewGuid().ToString("N");
            Logger.SetApplicationName(name);
            return Path.Combine(Path.GetTempPath(), name + ".log");
        }

        [Fact]
        public void SetApplicationNameWritesTheIdentifierAndLinesInTheLogFormat()
        {
            string logPath = StartLog();
            Logger.LogLine("hello from the test");

            string log = FileHelper.ReadFully(logPath);
            Assert.Contains("Log Identifier: " + Utils.LogIdentifier, log);
            // Each line reads "(TID:<digits>/<text>) <time> UTC - <message>"; Multiline makes ^
            // and $ match per line, and \r? allows CRLF endings.
            Assert.Matches(new Regex(@"^\(TID:\d+/[^)]*\) .+ UTC - hello from the test\r?$", RegexOptions.Multiline), log);
        }

        [Fact]
        public void GetExceptionInfoWalksTheInnerExceptions()
        {
            var exception = new Exception("A", new Exception("B"));

            Assert.Equal("A\n\nInner Exception:\nB\n", Logger.GetExceptionInfo(exception, false));
        }

        [Fact]
        public void LogPersistentEventsRefusesCategoriesAndMessagesOfDifferentLengths()
        {
            string logPath = StartLog();
            // Two categories against one message: the call must log a mismatch notice and write
            // none of the messages.
            Logger.LogPersistentEvents(new[] { "Install", "DNS" }, new[] { "only one message" });

            string log = FileHelper.ReadFully(logPath);
            Assert.Contains("Got a mismatch between categories and messages length", log);
            Assert.DoesNotContain("only one message", log);
        }

        [Fact]
        public void SynchronousEventHasLoggedItsFailedUploadWhenTheCallReturns()
        {
            string logPath = StartLog();
            // The test expects both the logged line and the failed-upload notice, with the log
            // identifier, to be in the file as soon as the call returns, since it reads the log
            // immediately without waiting.
            Logger.LogLineAndPersistentEvent("Install", "Canceled, Stage Install", false);

            string log = FileHelper.ReadFully(logPath);
            Assert.Contains("UTC - Canceled, Stage Install", log);
            Assert.Contains("Failed to submit log event", log);
            Assert.Contains(Utils.LogIdentifier, log);
        }

        [Fact]
        public void JsonEncodeWritesLoggersTableList()
        {
            // Hashtables inside an ArrayList; the value holds double quotes, so escaping is
            // checked by parsing the output with System.Text.Json.
            var tables = new ArrayList
                             {
                                 new Hashtable { { "log_id", "id-1" }, { "name", "Install" }, { "value", "Success \"quoted\"" } }
                             };

            using (JsonDocument document = JsonDocument.Parse(JSON.JsonEncode(tables)))
            {
                JsonElement table = Assert.Single(document.RootElement.EnumerateArray());
                Assert.Equal("id-1", table.GetProperty("log_id").GetString());
                Assert.Equal("Install", table.GetProperty("name").GetString());
                Assert.Equal("Success \"quoted\"", table.GetProperty("value").GetString());
            }
        }
    }
}
