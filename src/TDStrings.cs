/*
 * Collects the texts users see as compile-time constants, so the client, the registration code and
 * the tests all compare against one copy of each. TDClient.connectionStatusText maps its status
 * values onto these texts, and a failed connection shows up as a message box captioned
 * ConnectionFailed. TDBrand holds the brand name, which also names the registration store file.
 */
using System;

/// <summary>
/// The texts the add-in shows. A Branded text holds %BRAND%, which TDBrand.brandedString
/// replaces with the brand name.
/// </summary>
public class TDStrings {
    public const String RegistrationButton = "Register";
    public const String UnregisterButton = "Unregister";
    public const String ConnectionButton = "Connect";
    public const String LoadConnectionButton = "Load Connection File";
    public const String Close = "Close";
    public const String ShowPassword = "Show Password";
    public const String UserLabel = "User";
    public const String Password = "Password";
    public const String Status = "Status";
    public const String ConnectionSetup = "Connection and Registration setup.";
    /// <summary>
    /// NoConnection through Registered are what connectionStatusText returns for the five
    /// ConnectionStatus values, in enum order; Registered is also its default branch.
    /// </summary>
    public const String NoConnection = "No connection";
    public const String ConnectionError = "Connection error";
    public const String InternalError = "Internal error";
    public const String Connected = "Connected";
    public const String Registered = "Registered";
    public const String ConnectionFailed = "Connection failed";
    public const String RegistrationBlocked = "Registration blocked";
    /// <summary>
    /// Branded texts still hold the %BRAND% marker and need brandedString before they are shown.
    /// </summary>
    public const String BrandedRegistrationBlockedInfo = "Registration with the %BRAND% agent is blocked. Please contact your administrator.";
    public const String BrandedServerConnectionError = "The %BRAND% agent could not be reached. Check that it is running, then press Connect.";
    public const String BrandedAgentConnection = "Remote %BRAND% Connection";
    public const String BrandedSpace = "%BRAND% Space";
    public const String BrandedOutlookConectionFile = "%BRAND% Connection File";
}

public class TDBrand {
    /// <summary>
    /// BrandName also forms the registration store's file name, so changing it leaves registrations
    /// stored under the old name unread.
    /// </summary>
    public const String BrandName = "BrariTor";

    public static String brandedString(String text) {
        // Replace swaps every occurrence, so %BRAND% Space becomes the brand name followed by
        // Space; a text without the marker comes back unchanged.
        return text.Replace("%BRAND%", BrandName);
    }
}
