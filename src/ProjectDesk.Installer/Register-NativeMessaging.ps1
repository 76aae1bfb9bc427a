# Writes the native messaging host manifest beside the host exe and registers it for Chrome and
# Edge under HKCU, so the extension with the given id can start the host.
param(
    [Parameter(Mandatory = $true)][string]$HostExePath,
    [Parameter(Mandatory = $true)][string]$ExtensionId
)

$ErrorActionPreference = 'Stop'
$hostName = 'com.projectdesk.nativehost'
$hostExe = (Resolve-Path -LiteralPath $HostExePath).Path
$manifestPath = Join-Path (Split-Path -Parent $hostExe) "$hostName.json"

$manifest = [ordered]@{
    name            = $hostName
    description     = 'ProjectDesk (WorkspaceRestore) native messaging host'
    path            = $hostExe
    type            = 'stdio'
    allowed_origins = @("chrome-extension://$ExtensionId/")
}
# UTF-8 without BOM.
[System.IO.File]::WriteAllText($manifestPath, ($manifest | ConvertTo-Json))

foreach ($browser in 'Google\Chrome', 'Microsoft\Edge') {
    New-Item -Path "HKCU:\Software\$browser\NativeMessagingHosts\$hostName" -Value $manifestPath -Force | Out-Null
}

Write-Host "Host '$hostName' registrado para Chrome e Edge: $manifestPath"
