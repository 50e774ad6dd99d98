/*
 * Fixture giving each test its own stub agent. The constructor points XDG_CONFIG_HOME at a fresh
 * temporary folder, which is where ApplicationData resolves on Unix, so the registration store
 * starts empty. freePort fixes the port when the object is built, start launches the Python stub
 * on it and waits until it accepts TCP connections, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs stubs/agent.py on a free port of its own, and keeps the stored registration in a folder of
/// the tests' own.
/// </summary>
public class Agent : IDisposable {
    public readonly int port = freePort();
    Process process;

    public Agent() {
        String config = Path.Combine(Path.GetTempPath(), "tdtests-config");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // Deleting the folder drops any registration or blocked line a previous test wrote, which
        // TDRegistration would otherwise read back.
        if (Directory.Exists(config)) Directory.Delete(config, true);
    }

    public static int freePort() {
        // Port 0 lets the system pick a free loopback port; the listener is stopped so the stub
        // can bind that port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public String url { get { return "http://127.0.0.1:" + port; } }

    public TDConnectionInfo.AgentInfo info() {
        TDConnectionInfo.AgentInfo agent = new TDConnectionInfo.AgentInfo();
        agent.spaceName = "Test Space";
        agent.url = url;
        return agent;
    }

    /// <summary>
    /// The default argument gives the stub the user and password the tests register with; further
    /// flags follow it.
    /// </summary>
    public void start(String arguments = "alice:secret") {
        String script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/agent.py");
        process = Process.Start(new ProcessStartInfo("python3", script + " " + port + " " + arguments) { UseShellExecute = false });
        // Tries a connection every 50 ms; after 102 failed attempts, about five seconds, the
        // SocketException escapes and fails the test.
        for (int tries = 0; ; tries++) {
            try {
                new TcpClient("127.0.0.1", port).Close();
                return;
            } catch (SocketException) {
                if (tries > 100) throw;
                Thread.Sleep(50);
            }
        }
    }

    public void Dispose() {
        // process is null when start was never called, as in tests that check a missing agent.
        if (process != null && !process.HasExited) process.Kill();
    }
}
