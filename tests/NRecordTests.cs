/*
 * Starts the NRecord executable under Mono with RUN and checks that it comes up, serving a web
 * root and creating its database in a private temporary folder. The test copies the shipped master
 * config and empty database into a fresh data folder, writes a config.xml with a free port, and
 * passes both folders through environment variables. It polls the port until a page arrives, the
 * process exits or 60 seconds pass, then checks the page and the captured log, and kills the
 * process tree at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 012 NRecord (net48) run under Mono as a child process.
    /// </summary>
    public class NRecordTests
    {
        [Fact]
        public async Task RunStartsTheEngineAndServesTheWebRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "nrecord-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(root, "data") + Path.DirectorySeparatorChar;
            string userData = Path.Combine(root, "user") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(data, "web"));
            Directory.CreateDirectory(userData);
            string shipped = Path.Combine(AppContext.BaseDirectory, "data");
            File.Copy(Path.Combine(shipped, "Config-master-dont-edit.xml"), Path.Combine(data, "Config-master-dont-edit.xml"));
            File.Copy(Path.Combine(shipped, "empty.db3"), Path.Combine(data, "empty.db3"));
            // The page holds the unique root path, so a match proves this child process served it,
            // not another server on the machine.
            File.WriteAllText(Path.Combine(data, "web", "index.html"), "<html>web root of " + root + "</html>");
            int port = StandIn.FreePort();
            File.WriteAllText(Path.Combine(userData, "config.xml"),
                File.ReadAllText(Path.Combine(shipped, "Config-master-dont-edit.xml")).Replace("<Port>8866</Port>", "<Port>" + port + "</Port>"));

            // The test's output folder is <configuration>/<framework>/, so trimming the separator
            // and taking the parent's name gives the configuration; for example,
            // ".../bin/Debug/<framework>/" gives "Debug".
            string configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
            // Four levels up from the output folder is the folder holding 012_NRecord, whose net48
            // build output has the same configuration.
            string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "012_NRecord", "bin", configuration, "net48", "NRecord.exe"));
            ProcessStartInfo psi = new ProcessStartInfo("mono");
            psi.ArgumentList.Add(exe);
            psi.ArgumentList.Add("RUN");
            psi.Environment["LANDARIA_DATADIR"] = data;
            psi.Environment["LANDARIA_DATADIR_USERDATA"] = userData;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            StringBuilder output = new StringBuilder();
            using (Process nrecord = Process.Start(psi))
            {
                // The handlers run on other threads, so the buffer is locked on every append and
                // on the read below.
                nrecord.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                nrecord.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                nrecord.BeginOutputReadLine();
                nrecord.BeginErrorReadLine();
                try
                {
                    string page = null;
                    using (HttpClient client = new HttpClient())
                    {
                        DateTime giveUp = DateTime.Now.AddSeconds(60);
                        // Refused connections are retried every 250 ms; if the process exits or
                        // time runs out, page stays null and the assertion below fails.
                        while (page == null && !nrecord.HasExited && DateTime.Now < giveUp)
                        {
                            try
                            {
                                page = await client.GetStringAsync("http://127.0.0.1:" + port + "/");
                            }
                            catch (HttpRequestException)
                            {
                                await Task.Delay(250);
                            }
                        }
                    }
                    Assert.Equal("<html>web root of " + root + "</html>", page);
                    string log;
                    lock (output) log = output.ToString();
                    Assert.Contains("Recording service starting", log);
                    Assert.Contains("Starting web server on: " + port, log);
                    // The engine's start made the database in the user data folder.
                    Assert.True(File.Exists(Path.Combine(userData, "ixdelia.db3")));
                }
                finally
                {
                    if (!nrecord.HasExited)
                    {
                        // Kill(true) also ends any processes the child started; the wait caps
                        // cleanup at 10 seconds.
                        nrecord.Kill(true);
                    }
                    nrecord.WaitForExit(10000);
                }
            }
        }
    }
}
