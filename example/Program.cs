using System;

/// <summary>
/// Does the mail add-in's part: opens the agent connection dialog on a connection file (or on an
/// empty connection) and prints the outcome.
/// </summary>
class Program {
    [STAThread]
    static int Main(string[] args) {
        TDConnectionInfo.AgentInfo agent = new TDConnectionInfo.AgentInfo();
        if (args.Length > 0) {
            agent = TDConnectionInfo.loadConfigFile(args[0]);
            if (agent == null) {
                Console.WriteLine("Cannot load the connection file " + args[0]);
                return 1;
            }
        }
        PriroVel.AgentConnectionForm form = new PriroVel.AgentConnectionForm(agent);
        form.ShowDialog();
        Console.WriteLine("space: " + form.spaceConfig.spaceName);
        Console.WriteLine("connectionOK: " + form.connectionOK());
        Console.WriteLine("registeredOK: " + form.registeredOK());
        return 0;
    }
}
