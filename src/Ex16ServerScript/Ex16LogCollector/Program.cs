/*
 * Collects mailbox audit log records for the mailboxes on the local Exchange server and writes
 * each record to its own text report. Main first reads a user name and password from a credential
 * file under the Windows directory and deletes that file. It then runs an embedded PowerShell
 * script with those values and the log folder as parameters. The script opens a Kerberos remote
 * session to the local server's Exchange PowerShell endpoint, searches the last six hours of audit
 * records for each mailbox, and formats one report per record. Exceptions are written to text
 * files in the current directory, and a marker file is created in the log folder after the script
 * returns or fails.
 */
using System;
using System.Management.Automation;

namespace Exchange2016
{
    /// <summary>
    /// Holds only the entry point and keeps no fields; every path and setting is a local of Main.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Ignores args and takes all input from fixed paths under the Windows directory and from
        /// the credential file. The order matters: credentials are read before the script's
        /// parameters are bound, and the marker file is created only after Invoke has returned, so
        /// its presence means the collection pass has ended.
        /// </summary>
        private static void Main(string[] args)
        {
            // A single PowerShell instance hosts the script and, inside it, the remote Exchange
            // session; the using block disposes the instance after the marker file is created. In
            // that runspace the script loads the Exchange management snap-in and builds a
            // SecureString and PSCredential from the plain password. It resolves this machine's
            // fully qualified name through DNS and opens a Kerberos session to that name's
            // /Powershell path over http, using the Microsoft.Exchange configuration and an idle
            // timeout of 120000 ms (two minutes). It then imports the session's cmdlets with
            // warnings suppressed.
            using (PowerShell PowerShellInst = PowerShell.Create())
            {
                // The PARAM block of this embedded script is bound by name to the parameters Main
                // adds. For each mailbox whose ServerName equals this computer's name, the script
                // runs Search-MailboxAuditLog with ShowDetails from six hours before now, inside
                // try, so a terminating error for one mailbox is caught and the loop moves on.
                // When results exist, it creates LogPathName with New-Item if that folder is
                // missing. For each record, an IPv6 client address is reverse-resolved to a host
                // name and resolved forward again, and the last IPv4 address found replaces it. If
                // the lookup fails, or no IPv4 address comes back, the original address string
                // stays.
                string scripttext =  "PARAM\r\n"+
                        "                        (\r\n"+
	                        "[PARAMETER(Mandatory=$TRUE)]\r\n"+
	                        "$LogPathName,\r\n"+
                            "[PARAMETER(Mandatory=$TRUE)]\r\n"+
	                        "$ColType,\r\n"+
                            "[PARAMETER(Mandatory=$TRUE)]\r\n"+
	                        "$UserName,\r\n"+
                            "[PARAMETER(Mandatory=$TRUE)]\r\n"+
	                        "$Password\r\n"+
                        ")\r\n"+
                        "\r\n"+
                        "PROCESS\r\n"+
                        "{\r\n"+
                            "Add-PSSnapin Microsoft.Exchange.Management.PowerShell.SnapIn;\r\n"+
                            "$secure_string_pwd = convertto-securestring $Password -asplaintext -force;\r\n"+
                            "$HostEntry = [System.Net.Dns]::GetHostByName($env:computerName);\r\n"+
                            "$FQDN = $HostEntry.HostName;\r\n"+
                            "$URL = 'http://' + $FQDN + '/Powershell';\r\n"+
                            "$cred = new-object management.automation.pscredential $UserName,$secure_string_pwd;\r\n"+
                            "$Timeout =  New-PSSessionOption -IdleTimeout 120000;\r\n"+
                            "$session = New-PSSession -Configuration Microsoft.Exchange -ConnectionUri $URL -Authentication Kerberos -Credential $cred -SessionOption $Timeout;\r\n"+
                            "Import-PSSession $session -WarningAction silentlyContinue ;\r\n"+
                            "$ExchServer = $ENV:COMPUTERNAME \r\n"+
	                        "$AllMailboxes = Get-Mailbox -ResultSize Unlimited  | Where { $_.ServerName -eq \"$ExchServer\" }\r\n"+
                            "foreach ($Mailbox in $AllMailboxes) \r\n"+
                            "{  \r\n"+
                               "try\r\n"+
                               "{\r\n"+
                                       "$User = $Mailbox.Identity;\r\n"+
	                                   "$SearchDate =  (Get-Date).AddDays(-1);\r\n"+
                                       "$ss = $SearchDate.ToString('yyyy-MM-dd HH:mm:ss');\r\n"+
                                       "$SearchDate =  Get-Date $ss\r\n"+
                                       "$EndDate = (Get-Date).AddDays(1);\r\n"+
                                       "$SearchResults = Search-MailboxAuditLog -Identity \"$User\" -StartDate (Get-Date).AddHours(-6) -ShowDetails\r\n"+
                                "}\r\n"+
                                "catch\r\n"+
                                "{\r\n"+
                                 "[system.exception]\r\n"+
                                    "$ipT = \"Error\";\r\n"+
                                "}\r\n"+
                                "\r\n"+
	                           "if($SearchResults.Count -gt 0  -or $SearchResults -ne $null)\r\n"+
	                           "{\r\n"+
                                   "$DirectoryExists = (Test-Path $LogPathName);\r\n"+
                                   "\r\n"+
	                            "if (!$DirectoryExists)\r\n"+
	                            "{\r\n"+
			                            "ni $LogPathName -type directory | out-null;\r\n"+
		                        "}\r\n"+
		                        "\r\n"+
		                        "foreach ($Result in $SearchResults)\r\n"+
		                        "{\r\n"+
                                    "$FQDN = $Mailbox.ServerName\r\n"+
                                    "$MailboxGuid = $Mailbox.ExchangeGuid;\r\n"+
                                    "$UniqueId = [guid]::NewGuid().ToString()\r\n"+
			                        "$AuditLogFileName = $Result.LastAccessed.ToFileTime().ToString();\r\n"+
                                    "$LastAccessed = $Result.LastAccessed.ToString('yyyy-MM-dd HH:mm:ss');\r\n"+
                                    "$FileTimeName = $AuditLogFileName;\r\n"+
                                    "$AuditLogFileName = $AuditLogFileName + \"(_IXDELOR_SEP_)\"+ $MailboxGuid.ToString();\r\n"+
			                        "$CheckFile = \"$LogPathName\\$AuditLogFileName.txt\"\r\n"+
			                        "$FileExists = (Test-Path $CheckFile)\r\n"+
                                    "if($FileExists -eq $true)\r\n"+
                                    "{\r\n"+
                                        "$AuditLogFileName = $FileTimeName + \"_(_IXDELOR_SEP_)_\" + $UniqueId\r\n"+
                                        "$CheckFile = \"$LogPathName\\$AuditLogFileName.txt\"\r\n"+
                                    "}\r\n"+
                                    "\r\n"+
                                    "$ipT = $Result.ClientIPAddress.ToString();            \r\n"+
                                    "if (($ipT -as [ipaddress]).AddressFamily.ToString() -eq \"InterNetworkV6\")\r\n"+
                                    "{\r\n"+
                                        "try\r\n"+
                                        "{\r\n"+
                                            "$ClientHostEntry = [System.Net.Dns]::GetHostEntry($ipT)\r\n"+
                                            "$Ips = [System.Net.Dns]::GetHostAddresses($ClientHostEntry.HostName.ToString())\r\n"+
                                            "foreach ($IPA in $Ips)\r\n"+
                                            "{\r\n"+
                                                "if ($IPA.AddressFamily.ToString() -eq \"InterNetwork\")\r\n"+
                                                "{\r\n"+
                                                    "$ipT = $IPA.ToString();\r\n"+
                                                "}\r\n"+
                                            "}\r\n"+
                                        "}\r\n"+
                                        "catch\r\n"+
                                        "{\r\n"+
                                            "[system.exception]\r\n"+
                                                "$ipT = $Result.ClientIPAddress.ToString();\r\n"+
                                        "}\r\n"+
                                    "}\r\n"+
                                    "\r\n"+
		                        "if (($Result.Operation -eq 'Copy'))\r\n"+
		                        "{\r\n"+
                                        "$subject = $Result.ItemSubject\r\n"+
                                        "if($subject -eq \"\" -or  $subject -eq $null)\r\n"+
                                        "{\r\n"+
                                            "$subject = $Result.SourceItemSubjectsList\r\n"+
                                        "}\r\n"+
                                        "\r\n"+
                                        "if(($Result.SourceFolderPathNamesList -ne \"\") -and ($subject -ne $null))\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : Copy\" + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nSubject(s) Copied : \" + $subject + \"`r`nFolder(s) Copied : \" + $Result.SourceFolderPathNamesList + \"`r`nIn Folder : \" + $Result.DestFolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN +  \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "if(($Result.SourceFolderPathNamesList -ne \"\") -and ($subject -eq $null))\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : Copy\" + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nFolder(s) Copied : \" + $Result.SourceFolderPathNamesList + \"`r`nIn Folder : \" + $Result.DestFolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess +  \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "if( $Result.SourceFolderPathNamesList -eq \"\")\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : Copy\" + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nSubject(s) Copied : \" + $subject + \"`r`nIn Folder : \" + $Result.DestFolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess +  \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "\r\n"+
                                        "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}\r\n"+
		                        "elseif (($Result.Operation -eq 'Create'))\r\n"+
		                        "{\r\n"+
                                        "$subject = $Result.ItemSubject\r\n"+
                                        "if($subject -eq \"\" -or  $subject -eq $null)\r\n"+
                                        "{\r\n"+
                                            "$subject = $Result.SourceItemSubjectsList\r\n"+
                                        "}\r\n"+
                                        "\r\n"+
                                        "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : Create\" + \"`r`nSubject : \" + $subject + \"`r`nIn Folder : \" + $Result.FolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}\r\n"+
		                        "elseif (($Result.Operation -eq 'FolderBind'))\r\n"+
		                        "{\r\n"+
                                         "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : FolderBind\" + \"`r`nFolder Name : \" + $Result.FolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess +  \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                         "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}\r\n"+
		                        "\r\n"+
		                        "elseif (($Result.Operation -eq 'HardDelete') )\r\n"+
		                        "{\r\n"+
                                        "$subject = $Result.ItemSubject\r\n"+
                                        "if($Result.ItemSubject -eq $null)\r\n"+
                                        "{\r\n"+
                                            "$subject = $Result.SourceItemSubjectsList\r\n"+
                                        "}\r\n"+
                                        "\r\n"+
                                        "if(($subject -eq $null) -and ($Result.SourceFolderPathNamesList -ne \"\"))\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : HardDelete\" + \"`r`nFolder(s) Deleted : \" + $Result.SourceFolderPathNamesList + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "if(($subject -ne $null) -and ($Result.SourceFolderPathNamesList -ne \"\"))\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : HardDelete\" + \"`r`nSubject(s) Deleted : \" + $subject + \"`r`nFolder(s) Deleted : \" + $Result.SourceFolderPathNamesList + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "if($Result.SourceFolderPathNamesList -eq \"\")\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : HardDelete\" + \"`r`nSubject(s) Deleted: \" + $subject + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess +  \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}\r\n"+
		                        "\r\n"+
		                        "elseif (($Result.Operation -eq 'MessageBind') )\r\n"+
		                        "{\r\n"+
                                        "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : MessageBind\" + \"`r`nSubject : \" + $Result.ItemSubject + \"`r`nIn Folder : \" + $Result.FolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess +  \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}\r\n"+
                                "elseif (($Result.Operation -eq 'SoftDelete'))\r\n"+
		                        "{\r\n"+
                                        "$subject = $Result.ItemSubject\r\n"+
                                        "if($subject -eq \"\" -or $Result.ItemSubject -eq $null)\r\n"+
                                        "{\r\n"+
                                            "$subject = $Result.SourceItemSubjectsList\r\n"+
                                        "}\r\n"+
                                        "\r\n"+
                                        "if(($subject -eq $null) -and ($Result.SourceFolderPathNamesList -ne \"\"))\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : SoftDelete\" +  \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nFolder(s) Deleted : \" + $Result.SourceFolderPathNamesList  + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "if(($subject -ne $null) -and ($Result.SourceFolderPathNamesList -ne \"\"))\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : SoftDelete\" + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nSubject(s) Deleted : \" + $subject + \"`r`nFolder(s) Deleted : \" + $Result.SourceFolderPathNamesList  + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "if($Result.SourceFolderPathNamesList -eq \"\")\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : SoftDelete\" + \"`r`nSubject(s) Deleted : \" + $subject + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess +  \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "\r\n"+
                                        "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}\r\n"+
		                        "elseif (($Result.Operation -eq 'Move'))\r\n"+
		                        "{\r\n"+
                                        "$subject = $Result.ItemSubject\r\n"+
                                        "if(($subject -eq \"\") -or $Result.ItemSubject -eq $null)\r\n"+
                                        "{\r\n"+
                                            "$subject = $Result.SourceItemSubjectsList\r\n"+
                                        "}\r\n"+
                                        "if(($subject -eq $null) -and ($Result.SourceFolderPathNamesList -ne \"\"))\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : Move\" + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nFolder(s) Moved : \" + $Result.SourceFolderPathNamesList + \"`r`nTo folder : \" + $Result.DestFolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "if(($subject -ne $null) -and ($Result.SourceFolderPathNamesList -ne \"\"))\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : Move\" + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nSubject(s) Moved : \" + $subject + \"`r`nFolder(s) Moved : \" + $Result.SourceFolderPathNamesList + \"`r`nTo folder : \" + $Result.DestFolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess +  \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "if($Result.SourceFolderPathNamesList -eq \"\")\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : Move\" + \"`r`nSubject(s) Moved : \" + $subject + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nTo folder : \" + $Result.DestFolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}	\r\n"+
		                        "\r\n"+
		                        "elseif (($Result.Operation -eq 'MoveToDeletedItems'))\r\n"+
		                        "{\r\n"+
                                        "$subject = $Result.ItemSubject\r\n"+
                                        "\r\n"+
                                        "if($Result.ItemSubject -eq $null)\r\n"+
                                        "{\r\n"+
                                            "$subject = $Result.SourceItemSubjectsList\r\n"+
                                        "}\r\n"+
                                        "if(($Result.SourceFolderPathNamesList -ne \"\") -and ($subject -eq $null))\r\n"+
                                        "{\r\n"+
                                            "$SourceFolderPathName = $Result.SourceFolderPathNamesList\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : MoveToDeletedItems\" + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nFolder(s) Moved : \" + $SourceFolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess +  \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "if(($Result.SourceFolderPathNamesList -ne \"\") -and ($subject -ne $null))\r\n"+
                                        "{\r\n"+
                                            "$SourceFolderPathName = $Result.SourceFolderPathNamesList\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : MoveToDeletedItems\" + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nSubject(s) Moved : \" + $subject + \"`r`nFolder(s) Deleted : \" + $SourceFolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess +  \"`r`nExchange Server Name : \" + $FQDN + \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "if($Result.SourceFolderPathNamesList -eq \"\")\r\n"+
                                        "{\r\n"+
                                            "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : MoveToDeletedItems\" + \"`r`nSubject(s) Moved : \" + $subject + \"`r`nFrom Folder : \" + $Result.FolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN +  \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "}\r\n"+
                                        "\r\n"+
                                        "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}\r\n"+
		                        "elseif (($Result.Operation -eq 'SendAs') )\r\n"+
		                        "{\r\n"+
                                        "$subject = $Result.ItemSubject\r\n"+
                                        "if($Result.ItemSubject -eq $null)\r\n"+
                                        "{\r\n"+
                                            "$subject = $Result.SourceItemSubjectsList\r\n"+
                                        "}\r\n"+
                                        "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : SendAs\" + \"`r`nSubject of e-mail : \" + $Result.ItemSubject + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN +  \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "\r\n"+
                                        "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}\r\n"+
		                        "\r\n"+
		                        "elseif (($Result.Operation -eq 'SendOnBehalf') )\r\n"+
		                        "{\r\n"+
                                        "$subject = $Result.ItemSubject\r\n"+
                                        "if($Result.ItemSubject -eq $null)\r\n"+
                                        "{\r\n"+
                                            "$subject = $Result.SourceItemSubjectsList\r\n"+
                                        "}\r\n"+
                                        "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : SendOnBehalf\" + \"`r`nSubject of e-mail : \" + $subject + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN +  \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}\r\n"+
		                        "elseif(($Result.Operation -eq 'Update'))\r\n"+
		                        "{\r\n"+
                                        "$subject = $Result.ItemSubject\r\n"+
                                        "if($Result.ItemSubject -eq $null)\r\n"+
                                        "{\r\n"+
                                            "$subject = $Result.SourceItemSubjectsList\r\n"+
                                        "}\r\n"+
                                        "$Message = \"Action Performed by : \" + $Result.LogonUserDisplayName + \"`r`nAction Performed on : \" + $Result.MailboxResolvedOwnerName + \"`r`nAction : Update\" + \"`r`nSubject : \" + $subject + \"`r`nIn Folder : \" + $Result.FolderPathName + \"`r`nLogon Type : \" + $Result.LogonType + \"`r`nTool used : \" + $Result.ClientProcessName + \"`r`nClient Tool Information : \" + $Result.ClientInfoString + \"`r`nVersion : \" + $Result.ClientVersion + \"`r`nExternal Access : \" + $Result.ExternalAccess + \"`r`nExchange Server Name : \" + $FQDN +  \"`r`nClient IP Address : \" + $ipT + \"`r`nTime of action : \" + $LastAccessed\r\n"+
                                        "$Message | out-file $LogPathName\\$AuditLogFileName.txt -encoding unicode\r\n"+
		                        "}\r\n"+
		                        "\r\n"+
		                        "}\r\n"+
	                            "}\r\n"+
	                            "\r\n"+
                                "Clear-Variable  -Name SearchResults\r\n"+
                                "Clear-Variable  -Name Mailbox\r\n"+
                                "Remove-Variable -Name SearchResults\r\n"+
                                "Remove-Variable -Name Message\r\n"+
                                "\r\n"+
                                "}    \r\n"+
                                "\r\n"+
                                "Clear-Variable -Name AllMailboxes\r\n"+
                                "Remove-Variable -Name AllMailboxes\r\n"+
                                "\r\n"+
                            "}";

                // If windir is not set, GetEnvironmentVariable returns null and string
                // concatenation treats it as empty. All three paths then start with a backslash
                // and resolve against the root of the current drive.
                string windir = Environment.GetEnvironmentVariable("windir");
                // Receives the per-record report files, holds the Error.txt cleared at start-up
                // and the Col.dat marker, and is passed to the script as LogPathName.
                string logFolder = windir + @"\LA_Exch_NON_OWN_AG\NonownerLogs";
                // The credential file is read once and then deleted: UTF-16 text whose first
                // non-empty line is the user name and whose next non-empty line is the password.
                string credpath = windir + @"\LP_LA\Crd.dat";


                // The marker file Col.dat is created in the log folder as the last step of Main.
                string doneMarkerPath = logFolder + @"\Col.dat";
                // UserName and Password start as empty strings because the read loop uses
                // emptiness to decide which of them the next line fills. Both stay empty if the
                // credential file is absent.
                string UserName ="";
                string Password = "";
                // Any exception while clearing Error.txt or reading and deleting the credentials
                // is logged, and the script still runs afterwards with whatever values were read
                // up to that point.
                try
                {
                    // Removes an Error.txt left in the log folder by an earlier run before
                    // collection starts.
                    if(System.IO.File.Exists(logFolder+@"\Error.txt"))
                    {
                        System.IO.File.Delete(logFolder+@"\Error.txt");
                    }
                    // When the credential file is absent, the reading is skipped and the script
                    // receives empty strings for both credentials.
                    if (System.IO.File.Exists(credpath))
                    {
                        // Encoding.Unicode means UTF-16 little-endian. This constructor also
                        // detects byte order marks, so a file that starts with a different mark is
                        // decoded by that mark instead.
                        System.IO.StreamReader sr = new System.IO.StreamReader(credpath, System.Text.Encoding.Unicode);
                        string newLine;
                        // ReadLine returns null at end of file, which ends the loop. For lines "",
                        // "a", "b", "c" the result is UserName "a" and Password "b", and "c" is
                        // ignored.
                        while ((newLine = sr.ReadLine()) != null)
                        {
                            // An empty line assigns "" again and leaves UserName empty, so the
                            // next line gets another chance to fill it.
                            if (UserName == "")
                            {
                                // ReadLine already removes the line break. TrimEnd only strips
                                // trailing carriage-return or line-feed characters, so spaces and
                                // tabs stay part of the value.
                                UserName = newLine.TrimEnd(new char[] { '\r', '\n' });
                            }
                            else if (Password == "")
                            {
                                // Runs only once UserName holds a value. A line of only spaces is
                                // not empty, so it would be taken as the password.
                                Password = newLine.TrimEnd(new char[] { '\r', '\n' });
                            }

                        }
                        // The reader is closed before deleting because its open handle keeps the
                        // file in use, and Delete would fail while it is open.
                        sr.Close();
                        // The plain-text credentials are removed from disk as soon as they are in
                        // memory.
                        System.IO.File.Delete(credpath);
                        // If the file still exists after the first Delete, the code waits one
                        // second and deletes again. File.Delete does nothing when the file is
                        // already gone, so the second call is harmless. If the file is still
                        // locked, the IOException goes to the catch below.
                        if (System.IO.File.Exists(credpath))
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        System.IO.File.Delete(credpath);
                    }
                    
                }
                catch (Exception e)
                {

                    // This is a relative path, so FileError.txt goes to the process's current
                    // working directory. Creating the StreamWriter replaces any earlier content.
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(@"FileError.txt"))
                    {
                        // Exception.ToString gives the type, message, inner exceptions and stack
                        // trace.
                        writer.Write(e.ToString());
                        writer.Close();
                    }
                    
                }
                // The script turns each record into a CRLF-separated report chosen by Operation:
                // Copy, Create, FolderBind, HardDelete, MessageBind, SoftDelete, Move,
                // MoveToDeletedItems, SendAs, SendOnBehalf or Update. A record with any other
                // operation writes no file. Most branches take ItemSubject and fall back to
                // SourceItemSubjectsList. Copy, HardDelete, SoftDelete, Move and
                // MoveToDeletedItems pick one of three layouts depending on whether
                // SourceFolderPathNamesList is empty and whether a subject was found. Reports are
                // written with out-file -encoding unicode, so they are UTF-16 files.
                try
                {
                    // AddParameter attaches to the command added most recently, so the script must
                    // be added first, and each name must match the PARAM block exactly. At the end
                    // of each mailbox the script clears and removes SearchResults. If the next
                    // mailbox's search then throws, SearchResults is undefined and that mailbox
                    // writes nothing instead of repeating the previous mailbox's records.
                    PowerShellInst.AddScript(scripttext);
                    // The script names each report from LastAccessed.ToFileTime(), which is the
                    // time as a count of 100-nanosecond ticks, followed by the separator literal,
                    // the mailbox's ExchangeGuid and .txt. For example, file time
                    // 133500000000000000 in mailbox G gives 133500000000000000, then the
                    // separator, then G.txt. If that file already exists, as with two records in
                    // one mailbox sharing a LastAccessed, the name becomes the file time, an
                    // underscore, the separator, an underscore and a freshly generated GUID
                    // instead.
                    PowerShellInst.AddParameter("LogPathName", logFolder);
                    // ColType is declared mandatory in the script, so a value has to be bound
                    // here; the fixed "a" supplies it.
                    PowerShellInst.AddParameter("ColType", "a");
                    // Both credential values are passed as plain strings and become a SecureString
                    // only inside the script. They are empty when the credential file was missing
                    // or had fewer than two non-empty lines.
                    PowerShellInst.AddParameter("UserName", UserName);
                    PowerShellInst.AddParameter("Password", Password);
                    // Invoke runs the script synchronously and returns once every mailbox has been
                    // processed, and its output is discarded. Errors the script raises as
                    // non-terminating are collected in the instance's Error stream and are not
                    // thrown. Only terminating errors and host-side failures reach the catch
                    // below.
                    PowerShellInst.Invoke();
                }
                catch (Exception e)
                {
                    // This is also a relative path: the exception text goes to Error.txt in the
                    // current working directory and replaces any earlier content.
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(@"Error.txt"))
                    {
                        // Exception.ToString gives the full exception text, including any inner
                        // exception and the stack trace.
                        writer.Write(e.ToString());
                        writer.Close();
                    }
                }


                // File.Create makes an empty Col.dat, or truncates an existing one to zero length.
                // It runs whether or not the script succeeded, so the file marks only that the
                // pass ended. It needs the log folder to exist, and the script creates that folder
                // only when some mailbox returned records.
                System.IO.File.Create(doneMarkerPath);

            }
            

        }
    }
}
