# Installs a verified ZALMEVEL Central Hub update from install.json (written by HubUpdater.Install), then restarts the hub.
param([string]$ConfigPath)
$ErrorActionPreference = 'Stop'
$config = Get-Content -LiteralPath $ConfigPath -Raw | ConvertFrom-Json
function Log([string]$message) { Add-Content -LiteralPath $config.log -Value ((Get-Date -Format 's') + ' ' + $message) }
$target = $config.target
$staging = $target + '.staging'
$backup = $target + '.previous'
$movedAway = $false
try {
    Log "Installing version $($config.appVersion) into $target"
    # The hub quits right after starting this script; its files stay locked until it has exited.
    $hub = Get-Process -Id $config.processId -ErrorAction SilentlyContinue
    if ($hub -and -not $hub.WaitForExit(120000)) { throw 'The hub did not close.' }
    if ((Get-FileHash -LiteralPath $config.archive -Algorithm SHA256).Hash.ToLowerInvariant() -ne $config.sha256) { throw 'Incorrect package hash.' }
    foreach ($folder in $staging, $backup) { if (Test-Path -LiteralPath $folder) { Remove-Item -LiteralPath $folder -Recurse -Force } }
    Expand-Archive -LiteralPath $config.archive -DestinationPath $staging
    # Every entry of a Windows package sits under Windows/.
    $payload = Join-Path $staging 'Windows'
    Set-Content -LiteralPath (Join-Path $payload '.zalmevel-central-hub-install') -Value 'net.zalmevel.centralhub.desktop' -NoNewline
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $target) | Out-Null
    if (Test-Path -LiteralPath $target) { Move-Item -LiteralPath $target -Destination $backup; $movedAway = $true }
    Move-Item -LiteralPath $payload -Destination $target
    $movedAway = $false
    Log 'Installed.'
} catch {
    Log "Install failed: $($_.Exception.Message)"
    # Roll back: the previous install returns to its place.
    if ($movedAway -and (Test-Path -LiteralPath $backup)) {
        if (Test-Path -LiteralPath $target) { Remove-Item -LiteralPath $target -Recurse -Force }
        Move-Item -LiteralPath $backup -Destination $target
        Log 'Restored the previous version.'
    }
}
foreach ($folder in $staging, $backup) { if (Test-Path -LiteralPath $folder) { Remove-Item -LiteralPath $folder -Recurse -Force -ErrorAction SilentlyContinue } }
# Relaunch the installed copy of the program that started the update, or the original if there is none.
$program = Join-Path $target (Split-Path -Leaf $config.original)
if (-not (Test-Path -LiteralPath $program)) { $program = $config.original }
Log "Starting $program"
Start-Process -FilePath $program
