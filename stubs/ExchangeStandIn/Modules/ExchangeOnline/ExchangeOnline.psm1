# Stand-in for Exchange Online's mailbox cmdlets: Get-Mailbox and Set-Mailbox over the stand-in tenant's
# mailboxes. The tracked seed mailboxes.csv is copied to mailboxes.state.csv beside it on first use, and
# every change goes to that copy; deleting the copy restores the seed.
$script:Seed = Join-Path $PSScriptRoot '../../mailboxes.csv'
$script:State = Join-Path $PSScriptRoot '../../mailboxes.state.csv'

function Get-Mailbox
{
    param([string]$ResultSize = '1000')
    if (-not (Test-Path $script:State)) { Copy-Item $script:Seed $script:State }
    $all = Import-Csv $script:State
    if ($ResultSize -ne 'unlimited') { $all = $all | Select-Object -First ([int]$ResultSize) }
    foreach ($row in $all)
    {
        [pscustomobject]@{
            Name = $row.Name
            UserPrincipalName = $row.UserPrincipalName
            AuditAdmin = [string[]]($row.AuditAdmin -split ' ' | Where-Object { $_ })
            AuditDelegate = [string[]]($row.AuditDelegate -split ' ' | Where-Object { $_ })
            AuditOwner = [string[]]($row.AuditOwner -split ' ' | Where-Object { $_ })
            AuditEnabled = $row.AuditEnabled -eq 'True'
        }
    }
}

function Set-Mailbox
{
    param([Parameter(Mandatory)][string]$Identity, [string[]]$AuditAdmin, [string[]]$AuditDelegate, [string[]]$AuditOwner)
    $all = @(Get-Mailbox -ResultSize unlimited)
    $mailbox = $all | Where-Object { $_.UserPrincipalName -eq $Identity -or $_.Name -eq $Identity }
    if (-not $mailbox)
    {
        Write-Error "The operation couldn't be performed because object '$Identity' couldn't be found."
        return
    }
    # An action list may come as one string, actions joined by ';' or ',' with stray spaces around.
    foreach ($list in 'AuditAdmin', 'AuditDelegate', 'AuditOwner')
    {
        if ($PSBoundParameters.ContainsKey($list))
        {
            $mailbox.$list = [string[]]($PSBoundParameters[$list] -split '[;,]' | ForEach-Object { $_.Trim() } | Where-Object { $_ })
        }
    }
    $all | Select-Object Name, UserPrincipalName,
        @{ n = 'AuditAdmin'; e = { $_.AuditAdmin -join ' ' } }, @{ n = 'AuditDelegate'; e = { $_.AuditDelegate -join ' ' } },
        @{ n = 'AuditOwner'; e = { $_.AuditOwner -join ' ' } }, AuditEnabled | Export-Csv $script:State -NoTypeInformation
}
