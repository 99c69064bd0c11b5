/*
 * Starts a stub program from the test output folder with the dotnet host, giving it a free
 * loopback port and any further arguments, and returns only once a TCP connection to that port
 * succeeds. Url addresses it, and Dispose kills its process tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs one of the stand-in programs of stubs/ (built beside the tests) on a free 127.0.0.1
    /// port until disposed.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public readonly int Port = FreePort();
        private readonly Process process;

        public StandIn(string program, params string[] args)
        {
            // DOTNET_HOST_PATH names the host when set, else dotnet is looked up on the path; the
            // port is the program's first argument and args follow it.
            ProcessStartInfo psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            psi.ArgumentList.Add(Port.ToString());
            foreach (string arg in args)
                psi.ArgumentList.Add(arg);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            process = Process.Start(psi);
            // The handlers discard the output but keep reading it, so the stub does not block
            // writing to a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Tries to connect every 100 ms for up to 30 seconds; an exited process or the
            // deadline ends this with an exception.
            DateTime giveUp = DateTime.Now.AddSeconds(30);
            while (true)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, Port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    if (process.HasExited || DateTime.Now > giveUp)
                        throw new InvalidOperationException(program + " did not start");
                    Thread.Sleep(100);
                }
            }
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port, which is read back and
            // released for the caller to use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // An InvalidOperationException from Kill or WaitForExit is ignored so the process
            // handle is still disposed; the wait is bounded at ten seconds.
            try
            {
                process.Kill(true);
                process.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }
    }
}
