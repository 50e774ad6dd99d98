using System;
using System.IO;

/// <summary>
/// A connection to an agent, as a .tdsc connection file holds it: key=value lines, space=NAME and
/// url=http://HOST:PORT.
/// </summary>
public class TDConnectionInfo {
    public class AgentInfo {
        public String spaceName = "";
        public String url = "";

        public bool isAgent() {
            return url.Length > 0;
        }

        public void clear() {
            spaceName = "";
            url = "";
        }
    }

    /// <summary>
    /// Returns null when the file can't be read or names no url.
    /// </summary>
    public static AgentInfo loadConfigFile(String path) {
        AgentInfo agent = new AgentInfo();
        String[] lines;
        try {
            lines = File.ReadAllLines(path);
        } catch (Exception) {
            return null;
        }
        foreach (String line in lines) {
            int split = line.IndexOf('=');
            if (split < 0) continue;
            String key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim();
            if (key == "space") agent.spaceName = value;
            else if (key == "url") agent.url = value;
        }
        return agent.isAgent() ? agent : null;
    }
}
