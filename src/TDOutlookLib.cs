/*
 * Wraps a native query library and adds a Windows Forms dialog that connects and registers an
 * agent. The library is reached through two matching P/Invoke classes, one for each DLL, plus a
 * reply holder and an exception type. On each wrapper, initDll must run first: it sets up the
 * native side and reads the API version. The version then decides between the single-call query
 * export and the handle-based one, which gets, uses and frees a handle around every query. The
 * dialog tests the connection when it opens, then runs a registration, a check or an
 * unregistration on a BackgroundWorker. The action is held in a shared field, and the results are
 * written to fields that the completion handler turns into control states.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Authentication;
using System.Runtime.InteropServices;
using System.Windows;

//this encapsulates the TD spaces call to the TD host service.

public class TDOutlookLib32
{
    // Name of the DLL.
    public const String DLLName = "OutlookLib32.dll";
    /// <summary>
    /// API version reported by the native library; it stays 0 until initDll runs, so any query made
    /// before that takes the handle-based path.
    /// </summary>
    int version = 0;
    /// <summary>
    /// Handle of the query in flight on the handle-based path; it holds the value from getHandle
    /// only while sendQueryEx runs and is reset to 0 once the handle is freed.
    /// </summary>
    int handle = 0;
    /// <summary>
    /// Request and method are passed as ANSI C strings (LPStr), the body as a byte array and the
    /// status through the out parameter; the reply comes back as a raw IntPtr that is not
    /// marshalled.
    /// </summary>
    [DllImport(DLLName, CallingConvention=CallingConvention.Cdecl)]
    public static extern IntPtr sendQuery(
          [MarshalAs(UnmanagedType.LPStr)] String request,
          [MarshalAs(UnmanagedType.LPStr)] String method,
          byte[] body, [MarshalAs(UnmanagedType.U4)] Int32 timeout,
          [MarshalAs(UnmanagedType.U4)] out Int32 status);

    /// <summary>
    /// Handle-based variant of sendQuery; the handle from getHandle identifies the query so that
    /// cancelQuery can name it.
    /// </summary>
    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr sendQueryEx(
          [MarshalAs(UnmanagedType.U4)] Int32 handle,
          [MarshalAs(UnmanagedType.LPStr)] String request,
          [MarshalAs(UnmanagedType.LPStr)] String method,
          byte[] body, [MarshalAs(UnmanagedType.U4)] Int32 timeout,
          [MarshalAs(UnmanagedType.U4)] out Int32 status);

    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void cancelQuery(
          [MarshalAs(UnmanagedType.U4)] Int32 handle);

    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 getHandle();

    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void freeHandle(
          [MarshalAs(UnmanagedType.U4)] Int32 handle);

    /// <summary>
    /// The native result comes back as a single byte (I1), while the debug flag goes in as a 4-byte
    /// Win32 BOOL, so the two directions use different marshalling.
    /// </summary>
    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool intOutlookDLL(
          [MarshalAs(UnmanagedType.Bool)] Boolean debug,
          [MarshalAs(UnmanagedType.LPStr)] String log);

    /// <summary>
    /// Called inside a try in initDll; if the call throws, for example with
    /// EntryPointNotFoundException when the export is absent, version falls back to 1.
    /// </summary>
    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    static extern Int32 getApiVersion();


    /// <summary>
    /// Routes on version: 1 uses the single-call export, and any other value, including 0 before
    /// initDll, gets a fresh handle, sends, frees the handle and clears the field before returning
    /// the pointer.
    /// </summary>
    public IntPtr sendQuerytoTD(string request, string method, byte[] body, Int32 timeout, out Int32 status) {
        if(version == 1) {
            return sendQuery(request, method, body, timeout, out status);
        } else {
            handle = getHandle();
            IntPtr response = sendQueryEx(handle, request, method, body, timeout, out status);
            freeHandle(handle);
            handle = 0;
            return response;
        }
    }

    /// <summary>
    /// Only the handle-based API is cancelled here; under version 1 the call does nothing. It
    /// passes the current handle field, which is nonzero only while sendQuerytoTD is inside
    /// sendQueryEx.
    /// </summary>
    public void cancelTDQuery() {
        if(version != 1) {
            cancelQuery(handle);
        }
    }

    /// <summary>
    /// A null log turns native debug logging off and passes an empty path; any other value, even
    /// "", turns it on with that path. The native init result is returned, and version is read
    /// whatever that result was.
    /// </summary>
    public Boolean initDll(String log) {
        Boolean status = false;
        if (log == null) {
              status = intOutlookDLL(false, "");
        } else {
              status = intOutlookDLL(true, log);
        }

        try {
            version = getApiVersion();
        } catch {
            version = 1;
        }
        return status;
    }
    
}

/// <summary>
/// Same wrapper bound to OutlookLib64.dll; its logic matches TDOutlookLib32 line for line, so a
/// change to one class needs the same change in the other.
/// </summary>
public class TDOutlookLib64
{
    // Name of the DLL.
    public const String DLLName = "OutlookLib64.dll";
    int version = 0;
    int handle = 0;
    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr sendQuery(
          [MarshalAs(UnmanagedType.LPStr)] String request,
          [MarshalAs(UnmanagedType.LPStr)] String method,
          byte[] body, [MarshalAs(UnmanagedType.U4)] Int32 timeout,
          [MarshalAs(UnmanagedType.U4)] out Int32 status);

    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr sendQueryEx(
          [MarshalAs(UnmanagedType.U4)] Int32 handle,
          [MarshalAs(UnmanagedType.LPStr)] String request,
          [MarshalAs(UnmanagedType.LPStr)] String method,
          byte[] body, [MarshalAs(UnmanagedType.U4)] Int32 timeout,
          [MarshalAs(UnmanagedType.U4)] out Int32 status);

    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void cancelQuery([MarshalAs(UnmanagedType.U4)]Int32 handle);

    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    public static extern Int32 getHandle();

    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void freeHandle([MarshalAs(UnmanagedType.U4)]Int32 handle);

    [DllImport(DLLName, CallingConvention=CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool intOutlookDLL(
          [MarshalAs(UnmanagedType.Bool)] Boolean debug,
          [MarshalAs(UnmanagedType.LPStr)] String log);

    [DllImport(DLLName, CallingConvention = CallingConvention.Cdecl)]
    static extern Int32 getApiVersion();

    /// <summary>
    /// Same routing as the 32-bit class: version 1 goes straight to sendQuery, every other value
    /// goes through a handle obtained and freed around sendQueryEx.
    /// </summary>
    public IntPtr sendQuerytoTD(string request, string method, byte[] body, Int32 timeout, out Int32 status) {
        if(version == 1) {
            return sendQuery(request, method, body, timeout, out status);
        } else {
            handle = getHandle();
            IntPtr response = sendQueryEx(handle, request, method, body, timeout, out status);
            freeHandle(handle);
            handle = 0;
            return response;
        }
    }

    public void cancelTDQuery() {
        if(version != 1) {
            cancelQuery(handle);
        }
    }


    public Boolean initDll(String log) {
      Boolean status = false;
      if (log == null) {
            status = intOutlookDLL(false, "");
      } else {
            status = intOutlookDLL(true, log);
      }

      try
      {
          // A throw here leaves version at 1, so later queries use the single-call export and
          // cancelTDQuery does nothing.
          version = getApiVersion();
      }
      catch
      {
          version = 1;
      }
        return status;
    }
}

/// <summary>
/// Holds a reply built in process, with a status code, description, length and a body exposed as a
/// stream.
/// </summary>
public class LocalResponse {
    public int statusCode;
    public long contentLength;
    public string statusDescription;
    public byte[] body;
    public LocalResponse() {
        this.statusCode = 0;
        this.statusDescription = "";
        this.contentLength = 0;
        this.body = null;
    }
    /// <summary>
    /// Stores the reply as UTF-8 bytes and sets the status; contentLength and statusDescription are
    /// left as they were, 0 and "" unless set directly. A one-character reply "é" becomes 2 bytes,
    /// and a null reply makes GetBytes throw ArgumentNullException.
    /// </summary>
    public void loadReply(String reply, int status) {
        this.body = System.Text.Encoding.UTF8.GetBytes(reply);
        this.statusCode = status;
    }
    /// <summary>
    /// Nothing to release: the body is a managed array.
    /// </summary>
    public void close() {} 

    /// <summary>
    /// Each call wraps the same array in a new non-writable MemoryStream, so each caller reads from
    /// its own position at 0; the result is null until loadReply has run.
    /// </summary>
    public Stream getResponseStream() {
        if(this.body != null) {
            return new MemoryStream(this.body, false);
        } else {
            return null;
        }
    }
}

/// <summary>
/// handled records whether the user has already been told about the error: the parameterless
/// constructor sets it true, and the titled one sets it from wasNotified, which defaults to false.
/// </summary>
public class TDException : Exception {
    public string errorTitle;
    public bool handled;
    public TDException() {
        this.handled = true;
    }
    public TDException(string title, string message, bool wasNotified = false) : base(message) {
        this.errorTitle = title;
        this.handled = wasNotified;
    }
}

namespace PriroVel {
	  /// <summary>
	  /// Dialog for one agent configuration: it shows the connection status and space name, takes
	  /// the user and password, and runs connection checks, registration and unregistration through
	  /// backgroundWorker1 while a marquee progress bar replaces the status labels.
	  /// </summary>
	  public class AgentConnectionForm: System.Windows.Forms.Form {
	              private System.ComponentModel.IContainer components;
	              private System.Windows.Forms.Button closeButton;
	              private System.Windows.Forms.Button connectButton;
	              private System.Windows.Forms.CheckBox showPasswordCheckBox;
	              private System.Windows.Forms.TextBox passwordTextBox;
	              private System.Windows.Forms.Label passwordLabel;
	              private System.Windows.Forms.TextBox userTextBox;
	              private System.Windows.Forms.Label userLabel;
	              private System.Windows.Forms.Button loadConnectionButton;
	              private System.Windows.Forms.Label StatusInfoLabel;
	              private System.Windows.Forms.Label statusLabel;
	              private System.Windows.Forms.ProgressBar progressBar1;
	              private System.ComponentModel.BackgroundWorker backgroundWorker1;
	              private System.Windows.Forms.Label spaceNameLabel;
	              private System.Windows.Forms.Label spaceName;
	              /// <summary>
	              /// Public and replaceable: loadFileButton_Click swaps it for a newly loaded
	              /// configuration, and it is passed by ref to TDRegistration and TDClient, so
	              /// those constructors can replace the reference.
	              /// </summary>
	              public TDConnectionInfo.AgentInfo spaceConfig;
	              private bool isRegistered;
	              /// <summary>
	              /// Client for the current worker run; it is non-null from backgroundTask until
	              /// the completion handler clears it, which is how cancelButton_Click tells that a
	              /// run is active.
	              /// </summary>
	              private TDClient backgroundConnection;
	              /// <summary>
	              /// Set when the dialog is closed during a run; DoWork checks it between steps to
	              /// skip the remaining ones, and the completion handler then skips updateStatus.
	              /// </summary>
	              private bool backgroundCanceled;
	              /// <summary>
	              /// Ordered enum: comparisons with &gt;= Csa_Connected count Csa_Connected and
	              /// every later value as connected. The constructor starts it at InternalError
	              /// until a run sets a real status.
	              /// </summary>
	              private TDClient.ConnectionStatus connectionStatus;
	              /// <summary>
	              /// Value of TDUtils.noShow saved before a run and put back when the run ends.
	              /// </summary>
	              private bool backgroundShow;
	              private bool isBlocked;
                  private System.Windows.Forms.GroupBox groupBox1;
                  /// <summary>
                  /// Chooses what the next connectButton click and the next worker run do:
                  /// updateStatus sets it from the status, and backgroundTask forces
                  /// Do_Check_Registration for runs that do not register.
                  /// </summary>
                  private enum ButtonAction {Do_Registration, Do_Check_Registration, Do_Unregister };
                  ButtonAction buttonAction;

                  /// <summary>
                  /// Relies on the enum's declaration order, as connectionStatus does.
                  /// </summary>
                  public bool connectionOK()
                  {
                    return connectionStatus >= TDClient.ConnectionStatus.Csa_Connected;
                  }

                  public bool registeredOK()
                  {
                    return isRegistered;
                  }

                  /// <summary>
                  /// Rebuilds every control state from connectionStatus, isBlocked and spaceConfig,
                  /// so it must run on the UI thread. It first resets to a default of the register
                  /// action with the credential fields disabled. It then picks one case in priority
                  /// order: blocked hides connect and disables loading; registered offers
                  /// unregister in green; connected but unregistered opens the fields; anything
                  /// lower disables connect unless a connection check is offered.
                  /// </summary>
                  private void updateStatus()
                  {
                    buttonAction = ButtonAction.Do_Registration;
                    connectButton.Text = TDStrings.RegistrationButton;
                    loadConnectionButton.Enabled = true;
                    connectButton.Enabled = true;
                    StatusInfoLabel.ForeColor = Color.Red;
                     
                    progressBar1.Visible = false;
                    statusLabel.Visible = true;
                    StatusInfoLabel.Visible = true;

                    if (!spaceConfig.isAgent()){
                      StatusInfoLabel.Text = TDStrings.NoConnection;
                      userTextBox.Enabled = false;
                      passwordTextBox.Enabled = false;
                      showPasswordCheckBox.Enabled = false;
                    }
                    userTextBox.Enabled = false;
                    passwordTextBox.Enabled = false;
                    showPasswordCheckBox.Enabled = false;

                    // Status text comes from the connection status; the blocked and registered
                    // branches below overwrite it with their own text.
                    StatusInfoLabel.Text = TDClient.connectionStatusText(connectionStatus);
                    
                    // Derived from the status here, replacing whatever DoWork or the constructor
                    // stored.
                    isRegistered = connectionStatus == TDClient.ConnectionStatus.Registered;
                    if (isBlocked) {
                        StatusInfoLabel.Text = TDStrings.RegistrationBlocked;
                        MessageBox.Show (TDBrand.brandedString(TDStrings.BrandedRegistrationBlockedInfo),
                                                 TDStrings.RegistrationBlocked,
                                                 MessageBoxButtons.OK,
                                                 MessageBoxIcon.Exclamation);                        
                        connectButton.Enabled=false;
                        connectButton.Visible = false;
                        loadConnectionButton.Enabled = false;
                    }
                    else if(isRegistered) {
                        connectButton.Enabled=true;
                        buttonAction = ButtonAction.Do_Unregister;
                        connectButton.Text = TDStrings.UnregisterButton; 
                        StatusInfoLabel.Text = TDStrings.Registered;
                        StatusInfoLabel.ForeColor = Color.Green;
                        loadConnectionButton.Enabled = false;
                    }
                    else { 
                        // Connected but not registered: connect is enabled only when both fields
                        // hold text, e.g. user "a" with an empty password stays disabled until a
                        // password is typed, and textBoxModifiedChanged keeps this in step
                        // afterwards.
                        if(connectionStatus >= TDClient.ConnectionStatus.Csa_Connected) {
                           connectButton.Enabled=(this.userTextBox.Text.Length > 0 && this.passwordTextBox.Text.Length > 0);
                           buttonAction = ButtonAction.Do_Registration;
                           showPasswordCheckBox.Enabled = true;
                           connectButton.Text = TDStrings.RegistrationButton;
                           userTextBox.Enabled = true;
                           passwordTextBox.Enabled = true;
                        }
                        else {
                          // Only an agent configuration with NoConnection or ConnectionError shows
                          // the error box and turns the button into a connection check; every
                          // other status below connected leaves connect disabled.
                          if(spaceConfig.isAgent() && (connectionStatus == TDClient.ConnectionStatus.NoConnection || 
                          connectionStatus ==  TDClient.ConnectionStatus.ConnectionError))	 {
                             MessageBox.Show (TDBrand.brandedString(TDStrings.BrandedServerConnectionError), 
                                                 TDStrings.ConnectionFailed,
                                                 MessageBoxButtons.OK,
                                                 MessageBoxIcon.Exclamation);                        
                                           if(spaceConfig.isAgent()) {
                              connectButton.Text = TDStrings.ConnectionButton;
                              buttonAction = ButtonAction.Do_Check_Registration;
                              connectButton.Enabled=true;
                          }
                          else connectButton.Enabled=false;
                       }
                        else connectButton.Enabled=false;
                        }
                        
                    }
                    spaceName.Text = spaceConfig.spaceName;

                    
                  }
                  /// <summary>
                  /// Order matters: InitializeComponent creates the controls, the stored
                  /// registration is read (or a non-agent config is cleared), texts are applied,
                  /// and only then are labels aligned, because their widths depend on the text. It
                  /// ends by showing a blocked state at once or by starting a background connection
                  /// test before the form is shown.
                  /// </summary>
                  public AgentConnectionForm(TDConnectionInfo.AgentInfo tdAgentInfo) {
	              InitializeComponent();
                      spaceConfig = tdAgentInfo;
                      backgroundConnection = null;
                      backgroundCanceled = false;

                      isRegistered = false;
                      if(this.spaceConfig.isAgent()) 
                      {
                        // The user name is prefilled from the stored registration, and the
                        // password always starts empty.
                        TDRegistration theRegistration = new TDRegistration(ref spaceConfig);

                        userTextBox.Text = theRegistration.getName();
                        passwordTextBox.Text = "";
                        isRegistered = theRegistration.isRegistered();
                                    }
                      else spaceConfig.clear();
                      connectionStatus = TDClient.ConnectionStatus.InternalError;

                      this.Icon = PriroVel.Properties.Resources.braritor;
                      this.Text = TDBrand.brandedString(TDStrings.BrandedAgentConnection); 
                      groupBox1.Text = TDStrings.ConnectionSetup;    
                      statusLabel.Text = TDStrings.Status + ": ";
                      spaceNameLabel.Text = TDBrand.brandedString(TDStrings.BrandedSpace) + ": "; 

                     // The value column starts at the status label's X plus the wider of the
                     // status and space-name labels; with the designer's X 10 and widths 43 and
                     // 72, status text and space name start at X 82.
                     FormUtils.alignLabel(ref StatusInfoLabel, progressBar1);
                      FormUtils.alignLabel(ref statusLabel, StatusInfoLabel);
                      int width = statusLabel.Width;
                      if(spaceNameLabel.Width > width) width = spaceNameLabel.Width;
                      int xLoc = statusLabel.Location.X + width;
                      StatusInfoLabel.Location = FormUtils.setPoint(xLoc, StatusInfoLabel.Location);
                      spaceName.Location = FormUtils.setPoint(xLoc, spaceName.Location);
                      FormUtils.alignLabel(ref spaceNameLabel, spaceName);

                      closeButton.Text = TDStrings.Close;
                      connectButton.Text = TDStrings.RegistrationButton;
                      loadConnectionButton.Text = TDStrings.LoadConnectionButton;
                      showPasswordCheckBox.Text = TDStrings.ShowPassword;

                      // The credential boxes are laid out the same way: both shift to userLabel's
                      // X plus the wider label, and the check box lines up with the password box.
                      FormUtils.setBoxLabel(TDStrings.UserLabel + ": ", ref userLabel, ref userTextBox);
                      FormUtils.setBoxLabel(TDStrings.Password + ": ", ref passwordLabel, ref passwordTextBox);
                      // userTextBox's X is relative to the group box, so adding groupBox1's X
                      // turns it into a form coordinate for the status label.
                      StatusInfoLabel.Location = FormUtils.setPoint(this.userTextBox.Location.X + this.groupBox1.Location.X, StatusInfoLabel.Location);
                      width = userLabel.Width;
                      if(passwordLabel.Width > width) width = passwordLabel.Width;
                      xLoc = userLabel.Location.X + width;
                      FormUtils.shiftBox(xLoc, ref userTextBox);
                      FormUtils.shiftBox(xLoc, ref passwordTextBox);
                      showPasswordCheckBox.Location = FormUtils.setPoint(passwordTextBox.Location.X, showPasswordCheckBox.Location);
                      
                      showPasswordCheckBox.Checked = false;
                      passwordTextBox.UseSystemPasswordChar = true;

                      // The block check happens before any network test; when blocked,
                      // updateStatus shows the blocked message and no worker is started.
                      isBlocked = TDRegistration.isBlocked();
                      if(isBlocked) {
                        this.updateStatus ();
                        return;
                      }

                      //Test connection
                      backgroundTask(false);
	              }

                  private void showPasswordCheckBox_CheckedChanged(object sender, EventArgs e)
                  {
                    passwordTextBox.UseSystemPasswordChar = !showPasswordCheckBox.Checked;
                  }

                  /// <summary>
                  /// .tdsc files are listed first, with an all-files option. A null result from
                  /// loadConfigFile keeps the current configuration; a loaded one replaces
                  /// spaceConfig and starts a fresh connection test.
                  /// </summary>
                  private void loadFileButton_Click(object sender, EventArgs e)
                  {
                    OpenFileDialog OFD = new OpenFileDialog();
                    OFD.Filter = TDBrand.brandedString(TDStrings.BrandedOutlookConectionFile) + " (*.tdsc)|*.tdsc|All files (*.*)|*.*";
                     if(OFD.ShowDialog () == DialogResult.OK) {
                      TDConnectionInfo.AgentInfo newAgent = TDConnectionInfo.loadConfigFile(OFD.FileName);
                        if(newAgent != null) {
                          spaceConfig = newAgent;
                          backgroundTask(false);
                        }
                    }
                  }

                  /// <summary>
                  /// During a run it raises the cancel flag and aborts the client before closing,
                  /// so DoWork skips its remaining steps and the completion handler leaves the
                  /// closed form alone.
                  /// </summary>
                  private void cancelButton_Click(object sender, EventArgs e)
                  {
                    if(backgroundConnection != null) {
                        this.backgroundCanceled = true;
                        backgroundConnection.abort ();
                     }
                    Close ();
                  }

                  private void textBoxModifiedChanged(object sender, EventArgs e)
                  {
                    // Stays disabled while the worker runs, since RunWorkerAsync throws on a busy worker.
                    connectButton.Enabled=(!backgroundWorker1.IsBusy && this.userTextBox.Text.Length > 0 && this.passwordTextBox.Text.Length > 0);
                  }
                  /// <summary>
                  /// A register value of true keeps the action updateStatus chose (register, check
                  /// or unregister), while false forces a connection check. A non-agent config
                  /// never starts the worker and goes straight to NoConnection. The loading and
                  /// connect buttons are disabled so that a second run cannot start while the
                  /// worker is busy.
                  /// </summary>
                  private void backgroundTask(bool register)
                  {
                      // The worker's completion handler puts back the saved value, or the branch
                      // below when no worker runs. Message display stays suppressed while the
                      // worker runs.
                      backgroundShow = TDUtils.noShow;
                      TDUtils.noShow = true;
                      if(!spaceConfig.isAgent())
                      {
                        TDUtils.noShow = backgroundShow;
                        connectionStatus = TDClient.ConnectionStatus.NoConnection;
                        updateStatus();
                        return; 
                      }
                      progressBar1.Visible = true;
                      statusLabel.Visible = false;
                      StatusInfoLabel.Visible = false;
                      loadConnectionButton.Enabled = false;
                      
                      connectButton.Enabled = false;
                      if(!register) buttonAction = ButtonAction.Do_Check_Registration;
                      // A new client is built for each run from the current spaceConfig, which is
                      // passed by ref.
                      backgroundConnection = new TDClient(ref spaceConfig);
                      backgroundCanceled = false;

                      // The worker gets the user and password as read here, on the UI thread.
                      backgroundWorker1.RunWorkerAsync(new String[] {userTextBox.Text, passwordTextBox.Text});
                  }
                    /// <summary>
                    /// Re-masks the password before the run; the run performs whatever buttonAction
                    /// updateStatus last chose.
                    /// </summary>
                    private void connectButton_Click(object sender, EventArgs e)
                  {
                    passwordTextBox.UseSystemPasswordChar = true;
                    showPasswordCheckBox.Checked = false;
                    backgroundTask(true);
                  }

                  /// <summary>
                  /// Runs off the UI thread and touches no controls. It reads buttonAction,
                  /// backgroundCanceled and the login array, and writes connectionStatus,
                  /// isRegistered and isBlocked for updateStatus to read after completion.
                  /// Unregister returns at once; otherwise the connection is tested, registration
                  /// is attempted if requested, and the result is verified before status and block
                  /// flag are copied.
                  /// </summary>
                  private void backgroundWorker1_DoWork(Object sender, System.ComponentModel.DoWorkEventArgs e) {
                    TDRegistration theRegistration = new TDRegistration (ref backgroundConnection);                    
                    if(this.buttonAction == ButtonAction.Do_Unregister) {
                      theRegistration.deregister();
                     if(!this.backgroundCanceled) {
                        this.connectionStatus = theRegistration.getConStatus();
                        isRegistered = false;
                     }
                      return;
                      }

                     // testConnection writes connectionStatus through ref; a false result ends the
                     // run with that status, leaving isRegistered and isBlocked unchanged.
                     if(!backgroundConnection.testConnection (ref connectionStatus, true, false))
                      return;

                      if(this.backgroundCanceled) 
                        return;
                        if(this.buttonAction == ButtonAction.Do_Registration) {
                          String[] login = (String[])e.Argument;
                          isRegistered = theRegistration.register (login[0], login[1]);
                        }
                      // In a check run, isRegistered still holds its earlier value, e.g. true from
                      // the stored registration, so an existing registration is verified again
                      // here.
                      if(isRegistered && !this.backgroundCanceled) {
                        isRegistered = theRegistration.verifyRegistration(true);
                      } 
                      this.connectionStatus = theRegistration.getConStatus();
                      isBlocked = theRegistration.getIsBlocked();
                      }

                  /// <summary>
                  /// Always restores noShow and clears the client, even after a cancel, but
                  /// refreshes the controls only when the dialog was not closed during the run.
                  /// </summary>
                  private void backgroundWorker1_RunWorkerCompleted(Object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
                      TDUtils.noShow = backgroundShow;
                      backgroundConnection = null;
                      if(!this.backgroundCanceled) updateStatus();
                  }

	              /// <summary>
	              /// Releases the designer container when disposing from code; the base class
	              /// disposes the form and its controls.
	              /// </summary>
	              protected override void Dispose(bool disposing) {
	                  if (disposing && (components != null)) {
	                      components.Dispose();
	                  }
	                  base.Dispose(disposing);
	              }

	              /// <summary>
	              /// Designer layout: the texts set here are defaults that the constructor
	              /// overwrites with TDStrings values and then re-aligns. closeButton carries
	              /// DialogResult.Cancel, and its click runs cancelButton_Click.
	              /// </summary>
	              private void InitializeComponent() {
                            this.closeButton = new System.Windows.Forms.Button();
                            this.connectButton = new System.Windows.Forms.Button();
                            this.showPasswordCheckBox = new System.Windows.Forms.CheckBox();
                            this.passwordTextBox = new System.Windows.Forms.TextBox();
                            this.passwordLabel = new System.Windows.Forms.Label();
                            this.userTextBox = new System.Windows.Forms.TextBox();
                            this.userLabel = new System.Windows.Forms.Label();
                            this.loadConnectionButton = new System.Windows.Forms.Button();
                            this.StatusInfoLabel = new System.Windows.Forms.Label();
                            this.statusLabel = new System.Windows.Forms.Label();
                            this.progressBar1 = new System.Windows.Forms.ProgressBar();
                            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
                            this.spaceNameLabel = new System.Windows.Forms.Label();
                            this.spaceName = new System.Windows.Forms.Label();
                            this.groupBox1 = new System.Windows.Forms.GroupBox();
                            this.groupBox1.SuspendLayout();
                            this.SuspendLayout();
                            // 
                            // closeButton
                            // 
                            this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
                            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                            this.closeButton.Location = new System.Drawing.Point(243, 193);
                            this.closeButton.Name = "closeButton";
                            this.closeButton.Size = new System.Drawing.Size(75, 23);
                            this.closeButton.TabIndex = 8;
                            this.closeButton.Text = "Close";
                            this.closeButton.UseVisualStyleBackColor = true;
                            this.closeButton.Click += new System.EventHandler(this.cancelButton_Click);
                            // 
                            // connectButton
                            // 
                            this.connectButton.Location = new System.Drawing.Point(12, 193);
                            this.connectButton.Name = "connectButton";
                            this.connectButton.Size = new System.Drawing.Size(75, 23);
                            this.connectButton.TabIndex = 7;
                            this.connectButton.Text = "Register";
                            this.connectButton.UseVisualStyleBackColor = true;
                            this.connectButton.Click += new System.EventHandler(this.connectButton_Click);
                            // 
                            // showPasswordCheckBox
                            // 
                            this.showPasswordCheckBox.AutoSize = true;
                            this.showPasswordCheckBox.Location = new System.Drawing.Point(63, 104);
                            this.showPasswordCheckBox.Name = "showPasswordCheckBox";
                            this.showPasswordCheckBox.Size = new System.Drawing.Size(102, 17);
                            this.showPasswordCheckBox.TabIndex = 4;
                            this.showPasswordCheckBox.Text = "Show Password";
                            this.showPasswordCheckBox.UseVisualStyleBackColor = true;
                            this.showPasswordCheckBox.CheckedChanged += new System.EventHandler(this.showPasswordCheckBox_CheckedChanged);
                            // 
                            // passwordTextBox
                            // 
                            this.passwordTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right)));
                            this.passwordTextBox.Location = new System.Drawing.Point(63, 77);
                            this.passwordTextBox.Name = "passwordTextBox";
                            this.passwordTextBox.Size = new System.Drawing.Size(237, 20);
                            this.passwordTextBox.TabIndex = 3;
                            this.passwordTextBox.TextChanged += new System.EventHandler(this.textBoxModifiedChanged);
                            // 
                            // passwordLabel
                            // 
                            this.passwordLabel.AutoSize = true;
                            this.passwordLabel.Location = new System.Drawing.Point(9, 84);
                            this.passwordLabel.Name = "passwordLabel";
                            this.passwordLabel.Size = new System.Drawing.Size(56, 13);
                            this.passwordLabel.TabIndex = 34;
                            this.passwordLabel.Text = "Password:";
                            // 
                            // userTextBox
                            // 
                            this.userTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                            | System.Windows.Forms.AnchorStyles.Right)));
                            this.userTextBox.Location = new System.Drawing.Point(63, 50);
                            this.userTextBox.Name = "userTextBox";
                            this.userTextBox.Size = new System.Drawing.Size(237, 20);
                            this.userTextBox.TabIndex = 2;
                            this.userTextBox.TextChanged += new System.EventHandler(this.textBoxModifiedChanged);
                            // 
                            // userLabel
                            // 
                            this.userLabel.AutoSize = true;
                            this.userLabel.Location = new System.Drawing.Point(9, 57);
                            this.userLabel.Name = "userLabel";
                            this.userLabel.Size = new System.Drawing.Size(32, 13);
                            this.userLabel.TabIndex = 32;
                            this.userLabel.Text = "User:";
                            // 
                            // loadConnectionButton
                            // 
                            this.loadConnectionButton.Location = new System.Drawing.Point(9, 20);
                            this.loadConnectionButton.Name = "loadConnectionButton";
                            this.loadConnectionButton.Size = new System.Drawing.Size(162, 23);
                            this.loadConnectionButton.TabIndex = 1;
                            this.loadConnectionButton.Text = "Load Connection File";
                            this.loadConnectionButton.UseVisualStyleBackColor = true;
                            this.loadConnectionButton.Click += new System.EventHandler(this.loadFileButton_Click);
                            // 
                            // StatusInfoLabel
                            // 
                            this.StatusInfoLabel.AutoSize = true;
                            this.StatusInfoLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                            this.StatusInfoLabel.Location = new System.Drawing.Point(90, 13);
                            this.StatusInfoLabel.Name = "StatusInfoLabel";
                            this.StatusInfoLabel.Size = new System.Drawing.Size(124, 13);
                            this.StatusInfoLabel.TabIndex = 37;
                            this.StatusInfoLabel.Text = "<connection Status>";
                            // 
                            // statusLabel
                            // 
                            this.statusLabel.AutoSize = true;
                            this.statusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                            this.statusLabel.Location = new System.Drawing.Point(10, 15);
                            this.statusLabel.Name = "statusLabel";
                            this.statusLabel.Size = new System.Drawing.Size(43, 13);
                            this.statusLabel.TabIndex = 35;
                            this.statusLabel.Text = "Status :";
                            // 
                            // progressBar1
                            // 
                            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top)));
                            this.progressBar1.Location = new System.Drawing.Point(10, 10);
                            this.progressBar1.Name = "progressBar1";
                            this.progressBar1.Size = new System.Drawing.Size(308, 18);
                            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                            this.progressBar1.TabIndex = 36;
                            // 
                            // backgroundWorker1
                            // 
                            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
                            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
                            // 
                            // spaceNameLabel
                            // 
                            this.spaceNameLabel.AutoSize = true;
                            this.spaceNameLabel.Location = new System.Drawing.Point(10, 35);
                            this.spaceNameLabel.Name = "spaceNameLabel";
                            this.spaceNameLabel.Size = new System.Drawing.Size(72, 13);
                            this.spaceNameLabel.TabIndex = 38;
                            this.spaceNameLabel.Text = "Space Name:";
                            // 
                            // spaceName
                            // 
                            this.spaceName.AutoSize = true;
                            this.spaceName.Location = new System.Drawing.Point(90, 35);
                            this.spaceName.Name = "spaceName";
                            this.spaceName.Size = new System.Drawing.Size(45, 13);
                            this.spaceName.TabIndex = 39;
                            this.spaceName.Text = "<name>";
                            // 
                            // groupBox1
                            // 
                            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top)));
                            this.groupBox1.Controls.Add(this.loadConnectionButton);
                            this.groupBox1.Controls.Add(this.passwordTextBox);
                            this.groupBox1.Controls.Add(this.passwordLabel);
                            this.groupBox1.Controls.Add(this.userTextBox);
                            this.groupBox1.Controls.Add(this.userLabel);
                            this.groupBox1.Controls.Add(this.showPasswordCheckBox);
                            this.groupBox1.Location = new System.Drawing.Point(10, 55);
                            this.groupBox1.Name = "groupBox1";
                            this.groupBox1.Size = new System.Drawing.Size(308, 131);
                            this.groupBox1.TabIndex = 40;
                            this.groupBox1.TabStop = false;
                            this.groupBox1.Text = "Connection and Registration setup.";
                            // 
                            // AgentConnectionForm
                            // 
                            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
                            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                            this.AutoSize = true;
                            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
                            this.ClientSize = new System.Drawing.Size(322, 222);
                            this.Controls.Add(this.groupBox1);
                            this.Controls.Add(this.spaceName);
                            this.Controls.Add(this.spaceNameLabel);
                            this.Controls.Add(this.StatusInfoLabel);
                            this.Controls.Add(this.statusLabel);
                            this.Controls.Add(this.progressBar1);
                            this.Controls.Add(this.closeButton);
                            this.Controls.Add(this.connectButton);
                            this.MaximizeBox = false;
                            this.MinimizeBox = false;
                            this.Name = "AgentConnectionForm";
                            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
                            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                            this.Text = "Remote BrariTor Connection";
                            this.groupBox1.ResumeLayout(false);
                            this.groupBox1.PerformLayout();
                            this.ResumeLayout(false);
                            this.PerformLayout();
                        }
	  }
}
