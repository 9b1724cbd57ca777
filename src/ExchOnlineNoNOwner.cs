/*
 * Takes a snapshot of the audit settings of every mailbox in an Exchange Online tenant into a text
 * file, and later builds and runs a PowerShell script that writes audit lists back with
 * Set-Mailbox. Validalition and ModernValidalition connect over remote PowerShell, one with a
 * username and password under Basic auth and the other with an ADAL app token. They read each
 * mailbox's name, UPN and audit properties, and DumpFile writes one line per mailbox to
 * NonOwnerINfo.txt in the entry assembly's folder. PSScriptInvoked and ModernPSScriptInvoked call
 * Getscript or ModernGetscript, which read that file into a script, then run it locally and delete
 * the file. Instance fields carry state between these steps, and results travel as strings such as
 * "Success", an exception message or the "Path Not Found" sentinel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Net;

namespace BriteVia
{
    /// <summary>
    /// The methods share the instance fields declared further down: the query result, the dump
    /// lines and strPath. Overlapping calls on one instance would therefore mix their data and file
    /// paths.
    /// </summary>
    public class ExchOnlineNoNOwner
    {
        /// <summary>
        /// Reads the audit settings of all mailboxes through a Basic-auth remote session and writes
        /// them with DumpFile. Returns the same text it puts in strerrStatus: the DumpFile result,
        /// an exception message, or "" when the query returns no mailboxes.
        /// </summary>
        public string Validalition(string strUsername, string strPassword, ref string strerrStatus)
        {
            strerrStatus = "";
            // Only empty strings are rejected here, and the caller gets the same message both as
            // the return value and through strerrStatus.
            if (strUsername == string.Empty || strPassword == string.Empty)
            {
                strerrStatus = "Credentials is Empty";
                return strerrStatus;
            }
            string uri = "https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0";
            string schemaUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

            // PSCredential takes only a SecureString, so the plain password is copied into one
            // character at a time.
            SecureString SecuredPassword = new SecureString();
            foreach (Char passwordChar in strPassword)
            {
                SecuredPassword.AppendChar(passwordChar);
            }
            PSCredential credentials = new PSCredential(strUsername, SecuredPassword);
            // The remote Exchange endpoint is reached over HTTPS, and the credential goes out with
            // Basic authentication.
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri(uri), schemaUri, credentials);
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
            // Certificate authority and host name checks stay on for this connection.
            connectionInfo.SkipCACheck = false;
            connectionInfo.SkipCNCheck = false;
            // A non-zero redirection count lets the session follow the service's redirects to the
            // server that hosts the tenant, up to 40 hops.
            connectionInfo.MaximumConnectionRedirectionCount = 40;
            using (Runspace runSpace = RunspaceFactory.CreateRunspace(connectionInfo))
            {
                try
                {
                    // Open throws on a failed logon or connection, and the catch below turns that
                    // into the returned message.
                    runSpace.Open();
                    if (runSpace.RunspaceStateInfo.State == RunspaceState.Opened)
                    {
                        using (Pipeline pipeLine = runSpace.CreatePipeline())
                        {
                            // Select-Object keeps only these six properties, so each returned
                            // PSObject is small. The mixed-case lookups further down still find
                            // them because PSObject property lookup ignores case.
                            string[] PropertiesList = new string[] { "Name", "UserPrincipalName", "auditdelegate", "auditadmin", "auditowner", "auditenabled" };
                            // ResultSize unlimited asks for every mailbox instead of the cmdlet's
                            // default page size.
                            Command getMailBoxcommand = new Command("Get-Mailbox");
                            getMailBoxcommand.Parameters.Add("ResultSize", "unlimited");
                            Command SelectCommand = new Command("Select-Object");
                            SelectCommand.Parameters.Add("Property", PropertiesList);
                            pipeLine.Commands.Add(getMailBoxcommand);
                            pipeLine.Commands.Add(SelectCommand);
                            // The result is stored in a field so the formatting block after
                            // try/finally can read it once the pipeline and runspace are closed.
                            objCollectionExistingNonOwner = pipeLine.Invoke();

                        }
                        runSpace.Close();
                    }
                    // The runspace is closed and disposed before leaving try. The using block and
                    // the finally clause also deal with it on other paths.
                    if (runSpace != null)
                    {
                        runSpace.Close();
                        runSpace.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    strerrStatus = ex.Message;
                    WriteErrorLog("Execption Message :" + strerrStatus);
                    WriteErrorLog("StackTrace :" + ex.StackTrace);
                    // This known remote-shell failure text is swapped for a short retry message,
                    // and any other exception message is returned unchanged.
                    if (strerrStatus.Contains("Processing data from remote server ps.outlook.com failed with the following error message: The request for the Windows Remote Shell with ShellId"))
                    {
                        strerrStatus = "Failed to connect to Exchange online(office365.com).Please try Again";
                        return strerrStatus;
                    }
                    return strerrStatus;
                }
                finally
                {
                    // The finally clause runs on both the success and exception paths, so a
                    // runspace still open at that point gets closed.
                    if (runSpace.RunspaceStateInfo.State == RunspaceState.Opened)
                    {
                        runSpace.Close();
                    }

                }
                // With zero mailboxes no file is written and strerrStatus stays "". Otherwise each
                // mailbox becomes one line of text.
                if (objCollectionExistingNonOwner.Count > 0)
                {
                    string UserName = string.Empty;
                    string UserPrincipalName = string.Empty;
                    string auditDelegate = string.Empty;
                    string auditAdmin = string.Empty;
                    string auditOwner = string.Empty;
                    string AuditEnabled = string.Empty;
                    foreach (PSObject item in objCollectionExistingNonOwner)
                    {

                        // A missing value becomes the literal text "null", so every line still has
                        // all six fields in a fixed order.
                        if (item.Properties["Name"].Value == null)
                        {
                            UserName = "null";
                        }
                        else
                        {
                            UserName = item.Properties["Name"].Value.ToString();
                        }
                        if (item.Properties["UserPrincipalName"].Value == null)
                        {
                            UserPrincipalName = "null";
                        }
                        else
                        {
                            UserPrincipalName = item.Properties["UserPrincipalName"].Value.ToString();
                        }
                        if (item.Properties["AuditDelegate"].Value == null)
                        {
                            auditDelegate = "null";
                        }
                        else
                        {
                            auditDelegate = item.Properties["AuditDelegate"].Value.ToString();
                        }
                        if (item.Properties["AuditAdmin"].Value == null)
                        {
                            auditAdmin = "null";
                        }
                        else
                        {
                            auditAdmin = item.Properties["AuditAdmin"].Value.ToString();
                        }
                        if (item.Properties["AuditOwner"].Value == null)
                        {
                            auditOwner = "null";
                        }
                        else
                        {
                            auditOwner = item.Properties["AuditOwner"].Value.ToString();
                        }
                        if (item.Properties["AuditEnabled"].Value == null)
                        {
                            AuditEnabled = "null";
                        }
                        else
                        {
                            AuditEnabled = item.Properties["AuditEnabled"].Value.ToString();
                        }
                        // Spaces inside the audit values become semicolons so that the values do
                        // not break up the line. For example, "Update Move" becomes "Update;Move".
                        string auditAdminList = auditAdmin.Replace(" ", ";");
                        string auditOwnerList = auditOwner.Replace(" ", ";");
                        string auditDelegateList = auditDelegate.Replace(" ", ";");
                        string keyvalue = UserName + "<MB>" + UserPrincipalName + "<AA>" + auditAdminList + "<AD>" + auditDelegateList + "<AO>" + auditOwnerList + "<AS>" + AuditEnabled;
                        listDumpfile.Add(keyvalue);
                    }
                    // The status becomes whatever DumpFile returns, either "Success" or the write
                    // error message.
                    strerrStatus = DumpFile(listDumpfile);
                }
                // The line buffer is replaced so that a later run on this instance does not write
                // this run's lines again. The query result field is left as it is.
                listDumpfile = new List<string>();
            }
            return strerrStatus;
        }


        /// <summary>
        /// Does the same snapshot as Validalition, but logs on with an ADAL client-credential token
        /// instead of a password. strUsername is used as the client id and strPassword as the
        /// secret. Here every failure, token acquisition included, ends up in the single outer
        /// catch.
        /// </summary>
        public string ModernValidalition(string strUsername, string strPassword, string strDomainName, ref string strerrStatus)
        {
            try
            {
                strerrStatus = "";
                // IsNullOrEmpty rejects both null and empty values for all three inputs.
                if(string.IsNullOrEmpty(strUsername) || string.IsNullOrEmpty(strPassword) || string.IsNullOrEmpty(strDomainName) )
                {
                    strerrStatus = "Credentials is Empty";
                    return strerrStatus;
                }

                // The bitwise OR adds TLS 1.2 to the process-wide protocol set and keeps the
                // protocols already enabled. It affects every later connection in the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                string accessToken;
                string strUserAtDomain = strUsername + "@" + strDomainName;
                // The token authority is the login endpoint for the given tenant domain.
                AuthenticationContext authContext = new AuthenticationContext("https://login.windows.net/" + strDomainName);
                ClientCredential userCredential = new ClientCredential(strUsername, strPassword);
                // The token is requested for the Exchange Online resource using the application's
                // client id and secret.
                Task<AuthenticationResult> taskResult = authContext.AcquireTokenAsync("https://outlook.office365.com", userCredential);

                if (taskResult == null) {
                    return "Failed to generate token";
                }
               

                // Result blocks until the token arrives. A failure comes out as an
                // AggregateException, whose message is what the catch below reports.
                accessToken = taskResult.Result.AccessToken;
                // The remote session expects the password field to hold the full "Bearer <token>"
                // value.
                accessToken = "Bearer " + accessToken;
                SecureString source = new SecureString();
                foreach (char tokenChar in accessToken)
                {
                    source.AppendChar(tokenChar);
                }
                string uri = "https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0";

                string schemaUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

                PSCredential credentials = new PSCredential(strUserAtDomain, source);
                // The BasicAuthToOAuthConversion query flag makes the service read the Basic
                // password as an OAuth bearer token instead of a real password.
                WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri(uri + "&BasicAuthToOAuthConversion=true"),schemaUri, credentials);
                    connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
                    connectionInfo.SkipCACheck = false;
                    connectionInfo.SkipCNCheck = false;
                    connectionInfo.MaximumConnectionRedirectionCount = 40;
                    // Nothing inside this block has its own try, so any failure skips straight to
                    // the outer catch, and the using block still disposes the runspace.
                    using (Runspace runSpace = RunspaceFactory.CreateRunspace(connectionInfo))
                    {
                        runSpace.Open();
                        if (runSpace.RunspaceStateInfo.State == RunspaceState.Opened)
                        {
                            using (Pipeline pipeLine = runSpace.CreatePipeline())
                            {
                                string[] PropertiesList = new string[] { "Name", "UserPrincipalName", "auditdelegate", "auditadmin", "auditowner", "auditenabled" };
                                Command getMailBoxcommand = new Command("Get-Mailbox");
                                getMailBoxcommand.Parameters.Add("ResultSize", "unlimited");
                                Command SelectCommand = new Command("Select-Object");
                                SelectCommand.Parameters.Add("Property", PropertiesList);
                                pipeLine.Commands.Add(getMailBoxcommand);
                                pipeLine.Commands.Add(SelectCommand);
                                objCollectionExistingNonOwner = pipeLine.Invoke();

                            }
                            runSpace.Close();
                        }
                        if (runSpace != null)
                        {
                            runSpace.Close();
                            runSpace.Dispose();
                        }
                        // The formatting is the same as in Validalition: absent values become
                        // "null", spaces become semicolons, and tags sit between the fields.
                        if (objCollectionExistingNonOwner.Count > 0)
                        {
                            string UserName = string.Empty;
                            string UserPrincipalName = string.Empty;
                            string auditDelegate = string.Empty;
                            string auditAdmin = string.Empty;
                            string auditOwner = string.Empty;
                            string AuditEnabled = string.Empty;
                            foreach (PSObject item in objCollectionExistingNonOwner)
                            {

                                if (item.Properties["Name"].Value == null)
                                {
                                    UserName = "null";
                                }
                                else
                                {
                                    UserName = item.Properties["Name"].Value.ToString();
                                }
                                if (item.Properties["UserPrincipalName"].Value == null)
                                {
                                    UserPrincipalName = "null";
                                }
                                else
                                {
                                    UserPrincipalName = item.Properties["UserPrincipalName"].Value.ToString();
                                }
                                if (item.Properties["AuditDelegate"].Value == null)
                                {
                                    auditDelegate = "null";
                                }
                                else
                                {
                                    auditDelegate = item.Properties["AuditDelegate"].Value.ToString();
                                }
                                if (item.Properties["AuditAdmin"].Value == null)
                                {
                                    auditAdmin = "null";
                                }
                                else
                                {
                                    auditAdmin = item.Properties["AuditAdmin"].Value.ToString();
                                }
                                if (item.Properties["AuditOwner"].Value == null)
                                {
                                    auditOwner = "null";
                                }
                                else
                                {
                                    auditOwner = item.Properties["AuditOwner"].Value.ToString();
                                }
                                if (item.Properties["AuditEnabled"].Value == null)
                                {
                                    AuditEnabled = "null";
                                }
                                else
                                {
                                    AuditEnabled = item.Properties["AuditEnabled"].Value.ToString();
                                }
                                string auditAdminList = auditAdmin.Replace(" ", ";");
                                string auditOwnerList = auditOwner.Replace(" ", ";");
                                string auditDelegateList = auditDelegate.Replace(" ", ";");
                                string keyvalue = UserName + "<MB>" + UserPrincipalName + "<AA>" + auditAdminList + "<AD>" + auditDelegateList + "<AO>" + auditOwnerList + "<AS>" + AuditEnabled;
                                listDumpfile.Add(keyvalue);
                            }
                            // DumpFile overwrites NonOwnerINfo.txt and returns "Success" or its
                            // own error text.
                            strerrStatus = DumpFile(listDumpfile);
                        }
                        // The buffer is reset so that the next run starts with no lines.
                        listDumpfile = new List<string>();
                    }			
            }
            catch (Exception ex)
            {
                strerrStatus = ex.Message;
                WriteErrorLog("Execption Message :" + strerrStatus);
                WriteErrorLog("StackTrace :" + ex.StackTrace);
                // The same known remote-shell failure is turned into the short retry message here
                // as well.
                if (strerrStatus.Contains("Processing data from remote server ps.outlook.com failed with the following error message: The request for the Windows Remote Shell with ShellId"))
                {
                    strerrStatus = "Failed to connect to Exchange online(office365.com).Please try Again";
                    return strerrStatus;
                }
                return strerrStatus;
            }
            return strerrStatus;
        }

        /// <summary>
        /// Filled by the Get-Mailbox pipeline in either validation method and read straight
        /// afterwards to build the dump lines.
        /// </summary>
        private Collection<PSObject> objCollectionExistingNonOwner = new Collection<PSObject>();
        /// <summary>
        /// Collects one formatted line per mailbox until DumpFile writes them. The validation
        /// methods replace it after each run.
        /// </summary>
        private List<string> listDumpfile = new List<string>();

        /// <summary>
        /// Writes the given lines to NonOwnerINfo.txt in the entry assembly's folder, replacing any
        /// earlier file. Returns "Success" if the write succeeds, and otherwise the exception
        /// message, which is also logged.
        /// </summary>
        public string DumpFile(List<string> strdata)
        {
            string path = "";
            String errorMessage = string.Empty;
            try
            {
                // ExecutionPath points at the executable itself, so cutting it at the last
                // separator gives the folder that holds it.
                path = AlterUrlToFileName(ExecutionPath);
                if (path != null)
                {
                    path += Path.DirectorySeparatorChar + "NonOwnerINfo.txt";
                }
                // Any existing dump is deleted before the new one is created, so the file only
                // ever holds the latest snapshot.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                using (StreamWriter outputFile = File.CreateText(path))
                {

                    foreach (string line in strdata)
                    {
                        outputFile.WriteLine(line);
                    }

                    WriteErrorLog(System.DateTime.Now.ToString() + " Validalition SUccessfully iNvoked ");
                    // "Success" is returned from inside the using block, so the writer is flushed
                    // and closed before the caller sees the result.
                    return "Success";
                }

            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                WriteErrorLog("Error in DUmp Statement " + errorMessage);
            }

            // This line is reached only after an exception, so it returns that exception's
            // message.
            return errorMessage;
        }

        /// <summary>
        /// Cuts off the text after the last directory separator. For example "C:\App\tool.exe" gives
        /// "C:\App" on Windows. Input with no separator is returned unchanged.
        /// </summary>
        public static string AlterUrlToFileName(string urlString)
        {
            string folder = urlString;
            if (urlString.Contains(Path.DirectorySeparatorChar))
            {
                int lastSeparatorPosition = urlString.LastIndexOf(Path.DirectorySeparatorChar);
                folder = urlString.Substring(0, lastSeparatorPosition);
            }
            return folder;
        }

        /// <summary>
        /// Full path of the process's entry assembly file. The dump file, the log and the ADAL DLL
        /// path are all built from its folder.
        /// </summary>
        public static string ExecutionPath => Assembly.GetEntryAssembly().Location;

        /// <summary>
        /// Converts a file's length in bytes to megabytes. For example, 15,728,640 bytes / 1024 /
        /// 1024 = 15.0. A missing or unreadable file yields 0.0 because the exception is swallowed.
        /// </summary>
        public double GetFileSizeInMB(string str_FilePath)
        {
            double fileSize = 0.0;
            try
            {
                FileInfo info = new FileInfo(str_FilePath);
                fileSize = info.Length / 1024f / 1024f;
            }
            catch (Exception)
            {
            }
            return fileSize;
        }
        /// <summary>
        /// Holds the log path, which is recomputed on every WriteErrorLog call.
        /// </summary>
        private string m_strErrorFilePath = string.Empty;
        /// <summary>
        /// Appends a timestamped line to NonOwnerOnlineLOG.txt next to the executable. Any failure
        /// is ignored, so logging never throws back into its caller.
        /// </summary>
        public void WriteErrorLog(string errLog)
        {
            m_strErrorFilePath = AlterUrlToFileName(ExecutionPath);
            if (m_strErrorFilePath != null)
            {
                m_strErrorFilePath += Path.DirectorySeparatorChar + "NonOwnerOnlineLOG.txt";
            }
            try
            {
                if (File.Exists(m_strErrorFilePath))
                {
                    // Once the log grows past 10 MB it is deleted and started again, which caps
                    // its size.
                    if (GetFileSizeInMB(m_strErrorFilePath) > 10)
                        File.Delete(m_strErrorFilePath);
                }
                if (!File.Exists(m_strErrorFilePath))
                {
                    // The file is created and its handle released at once, so the StreamWriter
                    // below can open it for appending.
                    File.Create(m_strErrorFilePath).Dispose();
                }
                // The true argument opens the file in append mode, so earlier entries are kept.
                StreamWriter objStrmWriter = new StreamWriter(m_strErrorFilePath, true);
                objStrmWriter.WriteLine(System.DateTime.Now.ToString() + "   " + errLog);
                objStrmWriter.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns any text into a single-quoted PowerShell string literal so that user input cannot
        /// end the quoted string early. For example, O'Brien becomes 'O''Brien', and null becomes
        /// ''.
        /// </summary>
        private static string ToPowerShellLiteral(string value)
        {
            StringBuilder builder = new StringBuilder("'");
            foreach (char ch in value ?? string.Empty)
            {
                // PowerShell also treats the curly and low single-quote characters as quote marks
                // inside single-quoted strings. Each of these, like the ASCII apostrophe, is
                // doubled here.
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                {
                    builder.Append(ch);
                }
                builder.Append(ch);
            }
            builder.Append('\'');
            return builder.ToString();
        }

        /// <summary>
        /// Set by Getscript and ModernGetscript to the dump file path. PSScriptInvoked and
        /// ModernPSScriptInvoked use it afterwards to delete that file and then clear it.
        /// </summary>
        private string strPath = string.Empty;
        /// <summary>
        /// Builds the script that writes the dumped audit lists back through a Basic-auth Exchange
        /// session. It returns "Path Not Found" when the dump file is missing, an empty string when
        /// the file is empty, and otherwise the script text.
        /// </summary>
        public string Getscript(string strUsername, string strPassword)
        {
            String script = string.Empty;
            string StrNonownerInfo = string.Empty;
            strPath = AlterUrlToFileName(ExecutionPath);
            if (strPath != null)
            {
                strPath += Path.DirectorySeparatorChar + "NonOwnerINfo.txt";
            }
            // The exact text "Path Not Found" is a sentinel that the invoke methods compare
            // against. Changing it here means changing it there as well.
            if (File.Exists(strPath))
            {
                StrNonownerInfo = File.ReadAllText(strPath);
            }
            else
            {
                return "Path Not Found";
            }
            // An empty dump file produces an empty script, which the caller logs as "Script
            // empty".
            if (StrNonownerInfo != string.Empty)
            {
                string strConnectionURL = "https://outlook.office365.com/powershell-liveid/";
                // The username and password are embedded as quoted literals, and the script
                // converts the password to a SecureString itself.
                script = script + "$username = " + ToPowerShellLiteral(strUsername) + "\n";
                script = script + "$password = ConvertTo-SecureString " + ToPowerShellLiteral(strPassword) + " -AsPlainText -Force \n";
                script += "$psCred = New-Object System.Management.Automation.PSCredential -ArgumentList($username, $password) \n";
                // AllowRedirection lets the new session follow the service's redirect to the
                // server that hosts the tenant.
                script = script + "$Session = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri " + strConnectionURL + " -Credential $psCred -Authentication Basic -AllowRedirection \n";
                // Importing the session exposes the remote Exchange cmdlets, such as Get-Mailbox
                // and Set-Mailbox, to the rest of the script.
                script += "Import-PSSession $Session \n ";
                // The dump file path is quoted too, so a folder name with an apostrophe still
                // reads correctly.
                script = script + "[string[]]$arrayFromFile = Get-Content -Path " + ToPowerShellLiteral(strPath) + "\n";
                script += "$Mailboxname = $null \n";
                script += "$hash  = @{} \n";
                script += "$array = @() \n";
                script += "[string[]]$Mbname  = $null\n";
                script += "[string[]]$arrayAuditadmin =$null\n";
                script += "[string[]]$arrayAuditDelegate  =$null\n";
                script += "[string[]]$arrayAuditOwner  =$null \n";
                // Builds a hashtable keyed by each line's first field, which holds a "?"-joined
                // string of the three audit fields that follow.
                script += "foreach($item in $arrayFromFile)\n";
                script += "{\n ";
                // Each line is split on "?". The first element becomes the key, and elements 1 to
                // 3 become the admin, delegate and owner values.
                script += "        $mySplit =  $item.Split(\"?\")\n";
                script += "        $Mbname              = $mySplit[0]\n";
                script += "        $arrayAuditadmin     = $mySplit[1]\n";
                script += "        $arrayAuditDelegate   = $mySplit[2]\n";
                script += "        $arrayAuditOwner      = $mySplit[3]\n";
                // The audit variables are typed string arrays, so += adds a "?" element rather
                // than extending the text. When the three variables are interpolated, their
                // elements are joined with spaces. For example, values x, y and z give "x ? y ?
                // z".
                script += "        $arrayAuditadmin += \"?\" \n";
                script += "        $arrayAuditDelegate += \"?\" \n";
                // Hashtable.Add rejects a key that is already present, so a repeated first field
                // produces an error instead of replacing the earlier entry.
                script += "        $hash.Add($Mbname,\"$arrayAuditadmin $arrayAuditDelegate $arrayAuditOwner\")\n";
                script += "}\n";
                script += "$arrayFromFile = $null \n";
                // Collects the UPN of every mailbox that exists now. Only these UPNs are
                // considered for updates.
                script += "Get-Mailbox -ResultSize unlimited | ForEach-Object { \n";
                script += "$array += $_.UserPrincipalName } \n";
                // Each UPN is compared with every hash key, and PowerShell's -eq ignores case for
                // strings. With m mailboxes and k keys this makes m × k comparisons.
                script += "foreach($MB in $array)\n";
                script += "{\n";
                script += "    $MBmatches = $MB \n";
                script += "         foreach($MB1 in $hash.keys) \n";
                script += "            {\n";
                script += "                $HsKey = $MB1 \n";
                script += "                    if($MBmatches -eq $HsKey)\n";
                script += "                        {\n";
                script += "                                $values =  $hash.Item($HsKey) \n";
                // Splitting the stored "x ? y ? z" value on "?" gives the admin, delegate and
                // owner parts again, in that order.
                script += "                                $mySplit =  $values.Split(\"?\") \n ";
                script += "                                $arrayAuditadmin      = $mySplit[0] \n";
                script += "                                $arrayAuditDelegate   = $mySplit[1] \n";
                script += "                                $arrayAuditOwner      = $mySplit[2] \n";
                // Writes the three audit lists to the matching mailbox. Any error it raises makes
                // HadErrors true in the calling method.
                script += "                                    Set-Mailbox -Identity  $MBmatches  -AuditAdmin $arrayAuditadmin -AuditDelegate  $arrayAuditDelegate -AuditOwner $arrayAuditOwner \n";
                script += "                         }\n";
                script += "            }\n";
                script += "}\n";
                // The working variables are cleared before the remote session is removed.
                script += "$hash = $null \n"; 
                script += "$array = $null \n";
                script += "$arrayAuditadmin      = $null \n";
                script += "$arrayAuditDelegate   = $null \n";
                script += "$arrayAuditOwner      = $null \n";
                script += "$Mailboxname          = $null \n";
                script += "Remove-PSSession $Session";

                StrNonownerInfo = string.Empty;
            }
            else
            {
                WriteErrorLog(System.DateTime.Now.ToString() + "Unable to Create script");
            }
            return script;
        }

        /// <summary>
        /// Builds the Basic-auth script with Getscript, runs it in a local PowerShell instance and
        /// deletes the dump file afterwards. Returns "Success", the first error message, or a
        /// "Failed to Retrieve Information" message when no dump exists.
        /// </summary>
        public string PSScriptInvoked(string strUsername, string strPassword, ref string strError)
        {
            strError = "";
            string script = string.Empty;
            PowerShell powerShell = null;
            try
            {
                script = Getscript(strUsername, strPassword);
                if (script == "Path Not Found")
                {
                    string strDomain = strUsername;
                    int lastAtSignPosition = strDomain.LastIndexOf("@"); 
                    if (lastAtSignPosition != -1)
                        strDomain = strDomain.Substring(lastAtSignPosition + 1);
                    WriteErrorLog(System.DateTime.Now.ToString() + "Path Not found");
                    strError = "Failed to Retrieve Information : " + strDomain;
                    return strError;
                }
                if (script != string.Empty)
                {
                    if (powerShell == null)
                    {
                        powerShell = PowerShell.Create();
                        // AddScript with useLocalScope true runs the script in its own scope.
                        // Invoke's output is discarded, and only the error stream is checked.
                        powerShell.AddScript(script, true).Invoke();
                        // HadErrors becomes true if the script wrote any error record, including
                        // errors that did not stop it. Only the first error's message is returned.
                        if (powerShell.HadErrors)
                        {
                            strError = powerShell.Streams.Error.ElementAt(0).Exception.Message;
                            WriteErrorLog(System.DateTime.Now.ToString() + " " + strError);
                            if (strError != string.Empty)
                            {
                                // The dump file is deleted whether or not the script failed, so a
                                // new validation run is needed before the next apply.
                                if (File.Exists(strPath))
                                {
                                    File.Delete(strPath);
                                }
                            }
                        }
                        else
                        {
                            if (File.Exists(strPath))
                            {
                                File.Delete(strPath);
                            }
                            strError = "Success";
                            WriteErrorLog(System.DateTime.Now.ToString() + " SUccessfully Apply ");
                        }
                    }
                    script = string.Empty;
                }
                else
                {
                    WriteErrorLog(System.DateTime.Now.ToString() + "Script empty");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building or running the script are returned as their message and
                // logged. The finally clause still disposes the PowerShell instance.
                strError = ex.Message;
                WriteErrorLog(System.DateTime.Now.ToString() + "Failed to Create Connection Reason:" + ex.Message);
            }
            finally
            {
                if (powerShell != null)
                {
                    powerShell.Dispose();
                }
            }
            // strPath is cleared so that a later call cannot delete a file using a path left over
            // from this call.
            strPath = string.Empty;
            return strError;
        }

        /// <summary>
        /// Builds the token-based version of the apply script. Inside the script it loads ADAL,
        /// obtains a client-credential token and opens the Exchange session with the bearer value.
        /// It returns the same sentinel and empty-string results as Getscript.
        /// </summary>
        public string ModernGetscript(string strUsername, string strPassword, string strDomainName)
        {
            String script = string.Empty;
            string StrNonownerInfo = string.Empty;
            strPath = AlterUrlToFileName(ExecutionPath);
            // The DLL path is taken from the folder path before the dump file name is appended to
            // strPath.
            String dllpath = strPath + Path.DirectorySeparatorChar + "Microsoft.IdentityModel.Clients.ActiveDirectory.dll";
            if (strPath != null)
            {
                strPath += Path.DirectorySeparatorChar + "NonOwnerINfo.txt";
            }
            if (File.Exists(strPath))
            {
                StrNonownerInfo = File.ReadAllText(strPath);
            }
            else
            {
                return "Path Not Found";
            }
            if (StrNonownerInfo != string.Empty)
            {
                string strUserAtDomain = strUsername + "@" + strDomainName;
                // The type name and resource are inserted as double-quoted strings, while the
                // tenant login URL goes through ToPowerShellLiteral because it contains the
                // caller's domain.
                string strAuthContextType = "\"Microsoft.IdentityModel.Clients.ActiveDirectory.AuthenticationContext\"";
                string strLoginUrl = ToPowerShellLiteral("https://login.windows.net/" + strDomainName);
                string strResource = "\"https://outlook.office365.com\"";
                // This is a .NET format string that the -f operator fills in further down. For
                // example, a token abc yields "Bearer abc".
                string strBearerFormat = "\"Bearer {0}\"";
                string strConnection = "https://outlook.office365.com/PowerShell-LiveId?BasicAuthToOAuthConversion=true";
                // Sets the execution policy for the session running the script before the ADAL
                // assembly is loaded.
                script += "Set-ExecutionPolicy RemoteSigned \n";
                // Add-Type loads the ADAL assembly from the executable's folder, so the DLL has to
                // be present there.
                script = script + "Add-Type -Path " + ToPowerShellLiteral(dllpath) + "\n";
                script = script + "$authContext = New-Object " + strAuthContextType + " -ArgumentList " + strLoginUrl + "\n";
                // The client id and secret are embedded as single-quoted literals and passed to
                // the ADAL ClientCredential constructor.
                script = script + "$client_id = " + ToPowerShellLiteral(strUsername) + "\n";
                script = script + "$secret = " + ToPowerShellLiteral(strPassword) + "\n";
                script += "$CAC = New-Object Microsoft.IdentityModel.Clients.ActiveDirectory.ClientCredential($client_id , $secret) \n";
                script = script + "$authenticationResult = $authContext.AcquireTokenAsync(" + strResource + ",$CAC) \n";
                // Reading Result waits for the token request to finish.
                script += "$token = $authenticationResult.Result.AccessToken \n";
                // PowerShell variable names ignore case, so $Token here is the $token assigned on
                // the line above.
                script = script + "$Authorization = " + strBearerFormat + " -f $Token \n";
                script += "$Password = ConvertTo-SecureString -AsPlainText $Authorization -Force \n";
                script += "$Authorization \n";
                // The session user is client id plus "@" plus domain, and the bearer string serves
                // as the password, just as in ModernValidalition.
                script = script + "$Ctoken = New-Object System.Management.Automation.PSCredential -ArgumentList  " + ToPowerShellLiteral(strUserAtDomain) + ", $Password \n";
                // BasicAuthToOAuthConversion makes the service read the Basic password as the
                // bearer token.
                script = script + "$Session = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri " + strConnection + " -Credential $Ctoken -Authentication Basic -AllowRedirection \n";
                script += "Import-PSSession $Session \n ";
                // From this point the script reads the dump file and applies the audit lists
                // exactly as Getscript's script does.
                script = script + "[string[]]$arrayFromFile = Get-Content -Path " + ToPowerShellLiteral(strPath) + "\n";
                script += "$Mailboxname = $null \n";
                script += "$hash  = @{} \n";
                script += "$array = @() \n";
                script += "[string[]]$Mbname  = $null\n";
                script += "[string[]]$arrayAuditadmin =$null\n";
                script += "[string[]]$arrayAuditDelegate  =$null\n";
                script += "[string[]]$arrayAuditOwner  =$null \n";
                script += "foreach($item in $arrayFromFile)\n";
                script += "{\n ";
                script += "        $mySplit =  $item.Split(\"?\")\n";
                script += "        $Mbname              = $mySplit[0]\n";
                script += "        $arrayAuditadmin     = $mySplit[1]\n";
                script += "        $arrayAuditDelegate   = $mySplit[2]\n";
                script += "        $arrayAuditOwner      = $mySplit[3]\n";
                script += "        $arrayAuditadmin += \"?\" \n";
                script += "        $arrayAuditDelegate += \"?\" \n";
                script += "        $hash.Add($Mbname,\"$arrayAuditadmin $arrayAuditDelegate $arrayAuditOwner\")\n";
                script += "}\n";
                script += "$arrayFromFile = $null \n";
                script += "Get-Mailbox -ResultSize unlimited | ForEach-Object { \n";
                script += "$array += $_.UserPrincipalName } \n";
                script += "foreach($MB in $array)\n";
                script += "{\n";
                script += "    $MBmatches = $MB \n";
                script += "         foreach($MB1 in $hash.keys) \n";
                script += "            {\n";
                script += "                $HsKey = $MB1 \n";
                script += "                    if($MBmatches -eq $HsKey)\n";
                script += "                        {\n";
                script += "                                $values =  $hash.Item($HsKey) \n";
                script += "                                $mySplit =  $values.Split(\"?\") \n ";
                script += "                                $arrayAuditadmin      = $mySplit[0] \n";
                script += "                                $arrayAuditDelegate   = $mySplit[1] \n";
                script += "                                $arrayAuditOwner      = $mySplit[2] \n";
                script += "                                    Set-Mailbox -Identity  $MBmatches  -AuditAdmin $arrayAuditadmin -AuditDelegate  $arrayAuditDelegate -AuditOwner $arrayAuditOwner \n";
                script += "                         }\n";
                script += "            }\n";
                script += "}\n";
                script += "$hash = $null \n";
                script += "$array = $null \n";
                script += "$arrayAuditadmin      = $null \n";
                script += "$arrayAuditDelegate   = $null \n";
                script += "$arrayAuditOwner      = $null \n";
                script += "$Mailboxname          = $null \n";
                script += "Remove-PSSession $Session";

                StrNonownerInfo = string.Empty;
            }
            else
            {
                WriteErrorLog(System.DateTime.Now.ToString() + "Unable to Create script");
            }
            return script;
        }
        /// <summary>
        /// Works like PSScriptInvoked, but builds its script with ModernGetscript, so the session
        /// is opened with an ADAL token. Returns "Success", the first script error message, or the
        /// missing-dump message.
        /// </summary>
        public string ModernPSScriptInvoked(string strUsername, string strPassword, string strDomainName, ref string strError)
        {
            strError = "";
            string script = string.Empty;
            PowerShell powerShell = null;
            try
            {
                script = ModernGetscript(strUsername, strPassword, strDomainName);
                if (script == "Path Not Found")
                {
                    string strDomain = strUsername;
                    // In this flow strUsername is a client id, so it may contain no "@", and then
                    // the whole value is reported as the domain.
                    int lastAtSignPosition = strDomain.LastIndexOf("@");
                    if (lastAtSignPosition != -1)
                        strDomain = strDomain.Substring(lastAtSignPosition + 1);
                    WriteErrorLog(System.DateTime.Now.ToString() + "Path Not found");
                    strError = "Failed to Retrieve Information : " + strDomain;
                    return strError;
                }
                if (script != string.Empty)
                {
                    if (powerShell == null)
                    {
                        powerShell = PowerShell.Create();
                        // The script runs in a local scope. Only its error stream decides the
                        // result; its output is not read.
                        powerShell.AddScript(script, true).Invoke();
                        if (powerShell.HadErrors)
                        {
                            strError = powerShell.Streams.Error.ElementAt(0).Exception.Message;
                            WriteErrorLog(System.DateTime.Now.ToString() + " " + strError);
                            if (strError != string.Empty)
                            {
                                // As in the Basic flow, the dump file is deleted after both failed
                                // and successful runs.
                                if (File.Exists(strPath))
                                {
                                    File.Delete(strPath);
                                }
                            }
                        }
                        else
                        {
                            if (File.Exists(strPath))
                            {
                                File.Delete(strPath);
                            }
                            strError = "Success";
                            WriteErrorLog(System.DateTime.Now.ToString() + " SUccessfully Apply ");
                        }
                    }
                    script = string.Empty;
                }
                else
                {
                    WriteErrorLog(System.DateTime.Now.ToString() + "Script empty");
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                WriteErrorLog(System.DateTime.Now.ToString() + "Failed to Create Connection Reason:" + ex.Message);
            }
            finally
            {
                if (powerShell != null)
                {
                    powerShell.Dispose();
                }
            }
            // The shared path is cleared once the call finishes.
            strPath = string.Empty;
            return strError;
        }
    }
}
