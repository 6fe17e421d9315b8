# Stand-in for the Exchange 2016 management cmdlets, for runs off the Exchange server.
# Only Get-Mailbox and Search-MailboxAuditLog, as Ex16LogCollector's script calls them. Their mailboxes
# and audit log come from the JSON store named by the environment variable EXCHANGE_STANDIN_STORE:
# {"Mailboxes":[{"Identity":..,"ServerName":..,"ExchangeGuid":..,"AuditLog":[{"LastAccessed":..,"Operation":..,..}]}]}

function Read-ExchangeStandInStore
{
    (Get-Content -LiteralPath $env:EXCHANGE_STANDIN_STORE -Raw | ConvertFrom-Json -DateKind Local).Mailboxes
}

function Get-Mailbox
{
    param([string]$ResultSize = 'Unlimited')

    $mailboxes = Read-ExchangeStandInStore | Select-Object Identity, ServerName, ExchangeGuid
    if ($ResultSize -eq 'Unlimited') { $mailboxes } else { $mailboxes | Select-Object -First ([int]$ResultSize) }
}

function Search-MailboxAuditLog
{
    param(
        [Parameter(Mandatory = $true)][string]$Identity,
        [Parameter(Mandatory = $true)][datetime]$StartDate,
        [datetime]$EndDate = (Get-Date),
        [switch]$ShowDetails
    )

    $mailbox = Read-ExchangeStandInStore | Where-Object { $_.Identity -eq $Identity }
    foreach ($entry in $mailbox.AuditLog)
    {
        $entry.LastAccessed = [datetime]$entry.LastAccessed
        if ($entry.LastAccessed -ge $StartDate -and $entry.LastAccessed -le $EndDate) { $entry }
    }
}

Export-ModuleMember -Function Get-Mailbox, Search-MailboxAuditLog
