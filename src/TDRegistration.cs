using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The user's registration with the agent of a connection. It is stored in the user's
/// application-data folder: a line "url TAB user TAB token" per connection, and a line "blocked"
/// once the agent has blocked registration.
/// </summary>
public class TDRegistration {
    const String Blocked = "blocked";
    TDConnectionInfo.AgentInfo agent;
    TDClient client;
    String user = "", token = "";
    bool blocked = false;

    public TDRegistration(ref TDConnectionInfo.AgentInfo agentInfo) {
        agent = agentInfo;
        foreach (String line in readStore()) {
            String[] fields = line.Split('\t');
            if (fields.Length == 3 && fields[0] == agent.url) {
                user = fields[1];
                token = fields[2];
            }
        }
    }

    public TDRegistration(ref TDClient tdClient) : this(ref tdClient.agent) {
        client = tdClient;
    }

    static String storeFile() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), TDBrand.BrandName + ".registration");
    }

    static String[] readStore() {
        String file = storeFile();
        return File.Exists(file) ? File.ReadAllLines(file) : new String[0];
    }

    /// <summary>
    /// Replaces the stored line whose first field is key with line, or drops it when line is null.
    /// </summary>
    static void writeStore(String key, String line) {
        List<String> lines = new List<String>();
        foreach (String stored in readStore()) {
            if (stored.Split('\t')[0] != key) lines.Add(stored);
        }
        if (line != null) lines.Add(line);
        String file = storeFile();
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllLines(file, lines);
    }

    public static bool isBlocked() {
        return Array.IndexOf(readStore(), Blocked) >= 0;
    }

    public String getName() {
        return user;
    }

    public bool isRegistered() {
        return token.Length > 0;
    }

    public bool getIsBlocked() {
        return blocked;
    }

    public TDClient.ConnectionStatus getConStatus() {
        return client.connectionStatus;
    }

    /// <summary>
    /// Sends a form-encoded query. A 403 answer blocks registration. A failed query returns null,
    /// shown through TDUtils when showError is set.
    /// </summary>
    LocalResponse post(String path, String body, bool needSuccess, bool showError) {
        try {
            LocalResponse response = client.query(path, "POST", body, needSuccess);
            if (response.statusCode == 403) {
                blocked = true;
                writeStore(Blocked, Blocked);
            }
            return response;
        } catch (TDException e) {
            if (showError) TDUtils.showError(e);
            return null;
        }
    }

    String credentials(String name, String secretName, String secret) {
        return "user=" + Uri.EscapeDataString(name) + "&" + secretName + "=" + Uri.EscapeDataString(secret);
    }

    /// <summary>
    /// Registers with the agent and stores the token it hands out.
    /// </summary>
    public bool register(String userName, String password) {
        LocalResponse response = post("/register", credentials(userName, "password", password), false, true);
        if (response == null || response.statusCode != 200) return false;
        user = userName;
        token = new StreamReader(response.getResponseStream()).ReadToEnd();
        writeStore(agent.url, agent.url + "\t" + user + "\t" + token);
        return true;
    }

    /// <summary>
    /// Asks the agent whether the stored registration is known; if so the status is Registered.
    /// </summary>
    public bool verifyRegistration(bool showError) {
        LocalResponse response = post("/verify", credentials(user, "token", token), false, showError);
        if (response == null || response.statusCode != 200) return false;
        client.connectionStatus = TDClient.ConnectionStatus.Registered;
        return true;
    }

    /// <summary>
    /// Tells the agent to forget the token, and drops the stored registration.
    /// </summary>
    public void deregister() {
        post("/unregister", credentials(user, "token", token), true, true);
        writeStore(agent.url, null);
    }
}
