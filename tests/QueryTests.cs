/*
 * Tests both native query libraries directly, then TDClient's status mapping, each test with its
 * own stub agent. cancelSilentQuery runs a query on a worker thread against a listener that
 * accepts but never replies. The elapsed time then shows whether cancelTDQuery ended the query
 * early or it ran until its timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

public class QueryTests : IDisposable {
    Agent agent = new Agent();

    public void Dispose() {
        agent.Dispose();
    }

    /// <summary>
    /// Starts a query to a listener that never answers, waits until it arrives, then calls cancel.
    /// Returns how long the query took.
    /// </summary>
    static long cancelSilentQuery(Func<int, IntPtr> send, Action cancel) {
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        IntPtr reply = IntPtr.Zero;
        Stopwatch watch = Stopwatch.StartNew();
        // A separate thread is needed because sendQuerytoTD blocks until an answer, a cancel or
        // the timeout.
        Thread query = new Thread(() => { reply = send(((IPEndPoint)silent.LocalEndpoint).Port); });
        query.Start();
        // Cancel is called only after the connection is accepted, so the query is surely in
        // flight.
        TcpClient connection = silent.AcceptTcpClient();
        cancel();
        query.Join();
        connection.Close();
        silent.Stop();
        // A cancelled or timed-out query returns no reply.
        Assert.Equal(IntPtr.Zero, reply);
        return watch.ElapsedMilliseconds;
    }

    [Fact]
    public void current_library_queries_logs_and_cancels() {
        agent.start();
        String log = Path.GetTempFileName();
        TDOutlookLib64 lib = new TDOutlookLib64();
        // A path turns logging on; the later initDll(null) turns it off, which the /status check
        // below confirms.
        Assert.True(lib.initDll(log));
        int status;
        IntPtr reply = lib.sendQuerytoTD(agent.url + "/register", "POST", System.Text.Encoding.UTF8.GetBytes("user=alice&password=secret\0"), 5000, out status);
        Assert.Equal(200, status);
        Assert.NotEmpty(Marshal.PtrToStringAnsi(reply));
        Assert.Contains("/register: 200", File.ReadAllText(log));

        lib.initDll(null);
        lib.sendQuerytoTD(agent.url + "/status", "GET", null, 5000, out status);
        Assert.Equal(200, status);
        Assert.DoesNotContain("/status", File.ReadAllText(log));

        int cancelledStatus = -1;
        // With a 10-second timeout, ending in under 3 seconds shows the cancel worked, and status
        // 0 marks that no answer came.
        long took = cancelSilentQuery(port => lib.sendQuerytoTD("http://127.0.0.1:" + port + "/status", "GET", null, 10000, out cancelledStatus), lib.cancelTDQuery);
        Assert.True(took < 3000, "cancelled query took " + took + " ms");
        Assert.Equal(0, cancelledStatus);
    }

    [Fact]
    public void old_library_falls_back_to_version_1() {
        agent.start();
        TDOutlookLib32 lib = new TDOutlookLib32();
        lib.initDll(null);
        int status;
        IntPtr reply = lib.sendQuerytoTD(agent.url + "/status", "GET", null, 5000, out status);
        Assert.Equal(200, status);
        Assert.NotEqual(IntPtr.Zero, reply);

        // Version 1 can't cancel: the query runs until its timeout.
        long took = cancelSilentQuery(port => lib.sendQuerytoTD("http://127.0.0.1:" + port + "/status", "GET", null, 1500, out status), lib.cancelTDQuery);
        // With a 1500 ms timeout, taking at least 1400 ms shows the cancel had no effect.
        Assert.True(took >= 1400, "query took " + took + " ms");
        Assert.Equal(0, status);
    }

    [Fact]
    public void testConnection_reports_an_http_error_as_ConnectionError() {
        agent.start();
        TDConnectionInfo.AgentInfo info = agent.info();
        // The extra path makes the stub answer with an HTTP error; testConnection needs 200, so
        // this counts as ConnectionError, not NoConnection.
        info.url += "/missing";
        TDClient client = new TDClient(ref info);
        // Starts from a different value, to show testConnection overwrites it even when it fails.
        TDClient.ConnectionStatus status = TDClient.ConnectionStatus.Csa_Connected;
        Assert.False(client.testConnection(ref status, false, false));
        Assert.Equal(TDClient.ConnectionStatus.ConnectionError, status);
        // With throwError set, the same failure is rethrown after status is set.
        Assert.Throws<TDException>(() => client.testConnection(ref status, false, true));
    }
}
