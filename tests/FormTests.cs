/*
 * Drives the real connection dialog against the stub agent and checks its labels, buttons and
 * public results. xUnit builds a new instance per test, so each test gets its own Agent and an
 * empty store. The answerer timer's Tick runs on the UI thread whenever messages are pumped,
 * either inside a modal box's loop or in waitIdle's DoEvents, and closes message boxes or fills
 * the Open dialog. waitIdle treats the visible progress bar as the sign that a background test is
 * running. Dispose closes the forms, then the timer, then the agent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using PriroVel;
using Xunit;

/// <summary>
/// Drives the dialog as a user would. Message boxes are closed by the tests, with their captions
/// kept in messages; the Open File dialog is answered with fileToOpen.
/// </summary>
public class FormTests : IDisposable {
    Agent agent = new Agent();
    /// <summary>
    /// Captions of closed dialogs, in the order they were closed.
    /// </summary>
    List<String> messages = new List<String>();
    /// <summary>
    /// Every dialog a test opened, so Dispose can close the ones still showing.
    /// </summary>
    List<Form> forms = new List<Form>();
    /// <summary>
    /// When null, an Open dialog is treated like a message box and closed, which cancels it.
    /// </summary>
    String fileToOpen;
    /// <summary>
    /// A Windows Forms timer, so answer runs on the UI thread and only while messages are pumped.
    /// </summary>
    System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer();

    public FormTests() {
        answerer.Interval = 100;
        answerer.Tick += answer;
    }

    public void Dispose() {
        foreach (Form form in forms) form.Close();
        answerer.Dispose();
        agent.Dispose();
    }

    void answer(object sender, EventArgs e) {
        // OpenForms is copied into a list first, because closing a dialog changes the collection
        // during the loop.
        foreach (Form dialog in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms))) {
            // Every connection dialog is skipped, including forms opened earlier in the same test.
            if (dialog is AgentConnectionForm) continue;
            if (fileToOpen != null && dialog.Text == "Open") {
                // Mono's file dialog: its empty ComboBox is the file name, then its Open button.
                foreach (Control field in dialog.Controls) {
                    if (field.GetType() == typeof(ComboBox) && field.Text == "") field.Text = fileToOpen;
                }
                // Cleared before Open is clicked, so a later Open dialog in the same test is not
                // filled with the same path.
                fileToOpen = null;
                foreach (Control button in dialog.Controls) {
                    if (button.Text == "Open") ((Button)button).PerformClick();
                }
            } else {
                // Any other form is taken as a message box: its caption is kept and it is closed,
                // which is how tests answer error boxes.
                messages.Add(dialog.Text);
                dialog.Close();
            }
        }
    }

    AgentConnectionForm open(TDConnectionInfo.AgentInfo info) {
        // Started before the form is built, because opening can already raise a modal message box,
        // as the blocked test expects, and only the timer can close it.
        answerer.Start();
        AgentConnectionForm form = new AgentConnectionForm(info);
        forms.Add(form);
        form.Show();
        return form;
    }

    static T control<T>(Form form, String name) where T : Control {
        // Find also searches nested controls; an unknown name gives an empty array, and [0] then
        // throws IndexOutOfRangeException.
        return (T)form.Controls.Find(name, true)[0];
    }

    static String text(Form form, String name) {
        return form.Controls.Find(name, true)[0].Text;
    }

    /// <summary>
    /// Pumps messages until the background test is over.
    /// </summary>
    static void waitIdle(Form form) {
        Stopwatch watch = Stopwatch.StartNew();
        // The form keeps progressBar1 visible while its background work runs, so the bar hiding
        // marks the end.
        while (control<ProgressBar>(form, "progressBar1").Visible) {
            // Twenty seconds is well above TDClient's 10-second query timeout, so only a hung test
            // trips it.
            Assert.True(watch.ElapsedMilliseconds < 20000, "the background test did not end");
            // DoEvents lets the form's completion code run and the answerer timer close any
            // message box.
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // A final pump handles messages still queued when the bar hid.
        Application.DoEvents();
    }

    static void register(Form form, String user, String password) {
        control<TextBox>(form, "userTextBox").Text = user;
        control<TextBox>(form, "passwordTextBox").Text = password;
        // The one button connects, registers or unregisters depending on the state; here the form
        // is connected and unregistered.
        control<Button>(form, "connectButton").PerformClick();
        waitIdle(form);
    }

    [Fact]
    public void opens_connected_and_verifies_stored_registration() {
        agent.start();
        AgentConnectionForm form = open(agent.info());
        // A connection with a url starts its test as soon as the form opens.
        Assert.True(control<ProgressBar>(form, "progressBar1").Visible);
        waitIdle(form);
        Assert.Equal(TDStrings.Connected, text(form, "StatusInfoLabel"));
        Assert.Equal("Test Space", text(form, "spaceName"));
        Assert.True(control<TextBox>(form, "userTextBox").Enabled && control<TextBox>(form, "passwordTextBox").Enabled);
        Assert.True(form.connectionOK());

        // Registers outside the form with a separate client; the store line this writes is what
        // the second form reads.
        TDConnectionInfo.AgentInfo info = agent.info();
        TDClient client = new TDClient(ref info);
        Assert.True(new TDRegistration(ref client).register("alice", "secret"));
        form = open(info);
        // The stored user name is filled in before the background verification ends.
        Assert.Equal("alice", text(form, "userTextBox"));
        waitIdle(form);
        Assert.Equal(TDStrings.Registered, text(form, "StatusInfoLabel"));
        Assert.True(form.registeredOK());
    }

    [Fact]
    public void empty_connection_runs_no_test() {
        // Set to false first, so the last assertion shows that opening an empty connection leaves
        // noShow off.
        TDUtils.noShow = false;
        AgentConnectionForm form = open(new TDConnectionInfo.AgentInfo());
        // With no url, no background test starts and the controls stay disabled.
        Assert.False(control<ProgressBar>(form, "progressBar1").Visible);
        Assert.Equal(TDStrings.NoConnection, text(form, "StatusInfoLabel"));
        Assert.False(control<TextBox>(form, "userTextBox").Enabled || control<TextBox>(form, "passwordTextBox").Enabled);
        Assert.False(control<Button>(form, "connectButton").Enabled || form.connectionOK());
        Assert.False(TDUtils.noShow);
    }

    [Fact]
    public void loads_connection_file() {
        agent.start();
        String folder = Path.Combine(Path.GetTempPath(), "tdtests-files");
        Directory.CreateDirectory(folder);
        String noUrl = Path.Combine(folder, "nourl.tdsc"), good = Path.Combine(folder, "good.tdsc");
        File.WriteAllText(noUrl, "space=Lost\n");
        File.WriteAllText(good, "space=Loaded\nurl=" + agent.url + "\n");
        // A file that can't be read yields null rather than an exception.
        Assert.Null(TDConnectionInfo.loadConfigFile(Path.Combine(folder, "missing.tdsc")));

        AgentConnectionForm form = open(new TDConnectionInfo.AgentInfo());
        // Kept so the test can check that a rejected file does not replace the form's connection.
        TDConnectionInfo.AgentInfo before = form.spaceConfig;
        fileToOpen = noUrl;
        control<Button>(form, "loadConnectionButton").PerformClick();
        // A file without a url loads as null, so the form keeps its old spaceConfig and starts no
        // test.
        Assert.Same(before, form.spaceConfig);
        Assert.False(control<ProgressBar>(form, "progressBar1").Visible);

        fileToOpen = good;
        control<Button>(form, "loadConnectionButton").PerformClick();
        // A good file replaces the connection and starts a new test at once.
        Assert.True(control<ProgressBar>(form, "progressBar1").Visible);
        waitIdle(form);
        Assert.Equal("Loaded", text(form, "spaceName"));
        Assert.Equal(TDStrings.Connected, text(form, "StatusInfoLabel"));
    }

    [Fact]
    public void registers_and_stores_the_registration() {
        agent.start();
        AgentConnectionForm form = open(agent.info());
        waitIdle(form);
        Button connect = control<Button>(form, "connectButton");
        control<TextBox>(form, "userTextBox").Text = "alice";
        // With only the user typed, the button stays disabled.
        Assert.False(connect.Enabled);
        control<TextBox>(form, "passwordTextBox").Text = "wrong";
        // The stub refuses the wrong password, so the status stays Connected.
        connect.PerformClick();
        // Typing while the registration runs must not enable the button again.
        control<TextBox>(form, "userTextBox").Text = "alice2";
        Assert.False(connect.Enabled);
        waitIdle(form);
        Assert.Equal(TDStrings.Connected, text(form, "StatusInfoLabel"));
        Assert.False(form.registeredOK());
        Assert.True(form.connectionOK());

        // The stub accepts this password, so the retry registers.
        register(form, "alice", "secret");
        Assert.Equal(TDStrings.Registered, text(form, "StatusInfoLabel"));
        Assert.Equal(Color.Green, control<Label>(form, "StatusInfoLabel").ForeColor);
        Assert.Equal(TDStrings.UnregisterButton, connect.Text);
        Assert.True(form.registeredOK() && form.connectionOK());
        TDConnectionInfo.AgentInfo info = agent.info();
        // A TDRegistration built from the agent info alone reads the store, which shows the token
        // was written for this url.
        TDRegistration stored = new TDRegistration(ref info);
        Assert.True(stored.isRegistered());
        Assert.Equal("alice", stored.getName());
    }

    [Fact]
    public void unregisters() {
        agent.start();
        AgentConnectionForm form = open(agent.info());
        waitIdle(form);
        register(form, "alice", "secret");
        TDConnectionInfo.AgentInfo info = agent.info();
        TDClient client = new TDClient(ref info);
        // Built while still registered, so it keeps the old user and token after the form
        // unregisters.
        TDRegistration old = new TDRegistration(ref client);

        control<Button>(form, "connectButton").PerformClick();
        waitIdle(form);
        Assert.Equal(TDStrings.RegistrationButton, text(form, "connectButton"));
        Assert.False(form.registeredOK());
        Assert.False(new TDRegistration(ref info).isRegistered());
        // The agent no longer accepts the old token, so verifying it fails.
        Assert.False(old.verifyRegistration(false));
    }

    [Fact]
    public void retries_a_failed_connection() {
        // The agent is not started yet, so the first test fails and answer closes its error box.
        AgentConnectionForm form = open(agent.info());
        waitIdle(form);
        Assert.Contains(TDStrings.ConnectionFailed, messages);
        Assert.Equal(TDStrings.NoConnection, text(form, "StatusInfoLabel"));
        // After a failure the button offers Connect; clicking it runs the test again.
        Assert.Equal(TDStrings.ConnectionButton, text(form, "connectButton"));

        agent.start();
        control<Button>(form, "connectButton").PerformClick();
        waitIdle(form);
        Assert.Equal(TDStrings.Connected, text(form, "StatusInfoLabel"));
        Assert.Equal(TDStrings.RegistrationButton, text(form, "connectButton"));
    }

    [Fact]
    public void blocked_registration_stays_blocked() {
        // In the shown code only a 403 answer marks registration blocked and writes the blocked
        // line to the store.
        agent.start("alice:secret --blocked");
        AgentConnectionForm form = open(agent.info());
        waitIdle(form);
        register(form, "alice", "secret");
        Assert.Contains(TDStrings.RegistrationBlocked, messages);
        Assert.Equal(TDStrings.RegistrationBlocked, text(form, "StatusInfoLabel"));
        Assert.False(control<Button>(form, "connectButton").Enabled || control<Button>(form, "loadConnectionButton").Enabled);

        messages.Clear();
        // The new form reads the blocked line from the store, shows the box while opening and runs
        // no test.
        form = open(agent.info());
        Assert.Contains(TDStrings.RegistrationBlocked, messages);
        Assert.False(control<ProgressBar>(form, "progressBar1").Visible);
        Assert.False(control<Button>(form, "connectButton").Enabled);
    }

    [Fact]
    public void shows_password_and_close_cancels_the_test() {
        agent.start();
        AgentConnectionForm form = open(agent.info());
        waitIdle(form);
        control<CheckBox>(form, "showPasswordCheckBox").Checked = true;
        Assert.False(control<TextBox>(form, "passwordTextBox").UseSystemPasswordChar);

        // A listener that accepts connections but never answers keeps the form's query in flight.
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        TDConnectionInfo.AgentInfo info = agent.info();
        info.url = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
        form = open(info);
        // Blocks until the form's background query has connected.
        TcpClient query = silent.AcceptTcpClient();
        // Closing must cancel the waiting query rather than let it run to its 10-second timeout.
        control<Button>(form, "closeButton").PerformClick();
        Assert.False(form.Visible);
        Assert.False(form.connectionOK() || form.registeredOK());
        // The query in flight was cancelled, so the client closes its connection at once.
        query.ReceiveTimeout = 3000;
        // Read returns 0 once the client closes its side; if the socket stays open, the 3-second
        // timeout makes Read throw and the test fails.
        while (query.GetStream().Read(new byte[1024], 0, 1024) > 0) {}
        silent.Stop();
    }
}
