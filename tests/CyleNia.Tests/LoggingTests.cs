/*
 * Checks that TILogger, once log4net is configured from the log4net.config beside the test
 * binaries, writes each call as a level followed by a JSON header into log4net.log under the
 * Documents folder of HOME. The test points HOME at a fresh temporary folder and fills the
 * TelneMex session fields that every header carries. It then logs three entries plus 20000
 * parallel ones and shuts the repository down before reading the file back. HOME is restored and
 * the folder deleted whether the asserts pass or not.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using log4net;
using log4net.Config;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// The local JSON log file that <see cref="TILogger"/> writes through log4net.
    /// </summary>
    public class LoggingTests
    {
        [Fact]
        public void TILogger_WritesJsonHeaderLinesIntoTheDocumentsLogFile()
        {
            // A unique folder per run, so the log file read back holds only this test's lines.
            string home = Path.Combine(Path.GetTempPath(), "cylenia-home-" + Guid.NewGuid().ToString("N"));
            string savedHome = Environment.GetEnvironmentVariable("HOME");
            // HOME is replaced before log4net is configured, because the test then expects the
            // file at HOME/Documents/CyleNiaPro/Logs.
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                // The example's App.config, loaded the way a program's own configuration would be, before the
                // first TILogger call.
                XmlConfigurator.Configure(LogManager.GetRepository(typeof(TILogger).Assembly),
                    new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));
                // These static session values are read into every header, as the userName,
                // sessionId and connectionType checks below expect.
                TelneMex.UserName = "trader";
                TelneMex.Id = "session-1";
                TelneMex.ConnectionType = "websocket";

                TILogger.Information("connected", broker: "ACME");
                TILogger.Warning("slow feed", "Feed::Poll", data: new { seconds = 3 });
                TILogger.Error("order failed", new InvalidOperationException("boom"));
                // Many threads logging at once each get their line.
                Parallel.For(0, 20000, i => TILogger.Information("tick " + i, "Feed::Tick"));
                // Shutting the repository down closes its appenders, so all buffered lines are in
                // the file before it is read.
                LogManager.ShutdownRepository(typeof(TILogger).Assembly);

                string[] lines = File.ReadAllLines(Path.Combine(home, "Documents", "CyleNiaPro", "Logs", "log4net.log"));
                Assert.Contains(" INFO {", lines[0]);
                JObject information = Header(lines[0]);
                Assert.Equal("websocket", (string)information["connectionType"]);
                Assert.Equal("trader", (string)information["userName"]);
                Assert.Equal(TelneMex.ApplicationVersion, (string)information["version"]);
                Assert.Equal("session-1", (string)information["sessionId"]);
                // No location argument was passed, so the header is expected to name the calling
                // class and method joined by ::.
                Assert.Equal("CyleNia.Tests.LoggingTests::TILogger_WritesJsonHeaderLinesIntoTheDocumentsLogFile",
                    (string)information["location"]);
                Assert.Equal("ACME", (string)information["broker"]);
                Assert.Equal("connected", (string)information["message"]);
                // The data key is present but JSON null when no data argument is given.
                Assert.Equal(JTokenType.Null, information["data"].Type);

                Assert.Contains(" WARN {", lines[1]);
                Assert.Equal("Feed::Poll", (string)Header(lines[1])["location"]);
                Assert.Equal(3, (int)Header(lines[1])["data"]["seconds"]);

                Assert.Contains(" ERROR {", lines[2]);
                Assert.Equal("order failed", (string)Header(lines[2])["message"]);
                // The exception text is written on its own line after the ERROR header, not inside
                // the JSON.
                Assert.StartsWith("System.InvalidOperationException: boom", lines[3]);
                // 3 named entries plus 20000 ticks gives 20003 header lines; the exception line
                // has no connectionType key, so it is not counted.
                Assert.Equal(20003, lines.Count(line => line.Contains("{\"connectionType\"")));
            }
            finally
            {
                // Restored even on failure, since HOME is process-wide and other tests run in the
                // same process.
                Environment.SetEnvironmentVariable("HOME", savedHome);
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }

        private static JObject Header(string line)
        {
            // The text before the first brace is the layout's prefix with the level; the rest of
            // the line is parsed as the header object.
            return JObject.Parse(line.Substring(line.IndexOf('{')));
        }
    }
}
