using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Sends queries to the agent of a connection through the native library: TDOutlookLib64, or
/// TDOutlookLib32 in a 32-bit process.
/// </summary>
public class TDClient {
    /// <summary>
    /// Every status from Csa_Connected on counts as connected.
    /// </summary>
    public enum ConnectionStatus { NoConnection, ConnectionError, InternalError, Csa_Connected, Registered };

    const Int32 timeout = 10000;
    public TDConnectionInfo.AgentInfo agent;
    public ConnectionStatus connectionStatus = ConnectionStatus.NoConnection;
    TDOutlookLib32 lib32 = new TDOutlookLib32();
    TDOutlookLib64 lib64 = new TDOutlookLib64();
    // The native library is set up by the client's first query, not again for each one.
    bool initialized = false;

    public TDClient(ref TDConnectionInfo.AgentInfo agentInfo) {
        agent = agentInfo;
    }

    public static String connectionStatusText(ConnectionStatus status) {
        switch (status) {
            case ConnectionStatus.NoConnection: return TDStrings.NoConnection;
            case ConnectionStatus.ConnectionError: return TDStrings.ConnectionError;
            case ConnectionStatus.InternalError: return TDStrings.InternalError;
            case ConnectionStatus.Csa_Connected: return TDStrings.Connected;
            default: return TDStrings.Registered;
        }
    }

    /// <summary>
    /// Sends one query to the agent's url plus path and returns its reply. Any answer counts as
    /// connected unless needSuccess asks for 200. A failed query sets connectionStatus and throws
    /// a TDException.
    /// </summary>
    public LocalResponse query(String path, String method, String body, bool needSuccess) {
        byte[] bytes = body == null ? null : Encoding.UTF8.GetBytes(body + "\0");
        String request = agent.url.TrimEnd('/') + path;
        Int32 status;
        IntPtr reply;
        try {
            if (!initialized) {
                if (IntPtr.Size == 4) lib32.initDll(null);
                else lib64.initDll(null);
                initialized = true;
            }
            if (IntPtr.Size == 4) reply = lib32.sendQuerytoTD(request, method, bytes, timeout, out status);
            else reply = lib64.sendQuerytoTD(request, method, bytes, timeout, out status);
        } catch (Exception e) {
            connectionStatus = ConnectionStatus.InternalError;
            throw new TDException(TDStrings.InternalError, e.Message);
        }
        if (reply == IntPtr.Zero || status == 0) {
            connectionStatus = ConnectionStatus.NoConnection;
        } else if (needSuccess && status != 200) {
            connectionStatus = ConnectionStatus.ConnectionError;
        } else {
            connectionStatus = ConnectionStatus.Csa_Connected;
            LocalResponse response = new LocalResponse();
            response.loadReply(Marshal.PtrToStringAnsi(reply), status);
            return response;
        }
        throw new TDException(TDStrings.ConnectionFailed, connectionStatusText(connectionStatus) + " (" + request + ")");
    }

    /// <summary>
    /// Asks the agent for its status. Returns true when connected; status gets what the test found.
    /// </summary>
    public bool testConnection(ref ConnectionStatus status, bool showError, bool throwError) {
        try {
            query("/status", "GET", null, true);
        } catch (TDException e) {
            if (showError) TDUtils.showError(e);
            if (throwError) throw;
        } finally {
            status = connectionStatus;
        }
        return status == ConnectionStatus.Csa_Connected;
    }

    /// <summary>
    /// Makes the query in flight return at once, with no answer.
    /// </summary>
    public void abort() {
        if (IntPtr.Size == 4) lib32.cancelTDQuery();
        else lib64.cancelTDQuery();
    }
}
