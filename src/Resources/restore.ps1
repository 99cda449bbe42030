# AppRescate restorer: every backup carries it, started by its .cmd launcher.
# Reinstalls the program the way manifest.json says (unless -SoloDatos), then puts its settings
# folders and registry keys back. Runs on Windows PowerShell 5.1 and on PowerShell 7.
param([switch]$SoloDatos)

$here = Split-Path -Parent $MyInvocation.MyCommand.Path
$lang = 'en'
$strings = $null
try { $lang = (Get-Content -LiteralPath (Join-Path $here 'lang.txt') -Raw -Encoding UTF8).Trim() } catch { }
try { $strings = Get-Content -LiteralPath (Join-Path $here 'restore-strings.json') -Raw -Encoding UTF8 | ConvertFrom-Json } catch { }

# A text in the backup's language; a key missing there falls back to English, then to the key.
function T([string]$key) {
    foreach ($code in @($lang, 'en')) {
        if ($strings -and $strings.$code -and $strings.$code.$key) { return [string]$strings.$code.$key }
    }
    return $key
}

$script:done = 0
$script:failed = 0

# Runs one step, reports it and goes on: a failed step does not stop the others.
function Step([string]$title, [scriptblock]$action) {
    Write-Host $title
    try {
        & $action
        $script:done++
        Write-Host (T 'R_Ok') -ForegroundColor Green
    } catch {
        $script:failed++
        Write-Host ((T 'R_Failed') -f $_.Exception.Message) -ForegroundColor Red
    }
}

# The installer's exit code: 0 is done, 3010 is done pending a reboot.
function Check-Exit([int]$code) {
    if ($code -ne 0 -and $code -ne 3010) { throw ((T 'R_ExitCode') -f $code) }
}

try {
    $m = Get-Content -LiteralPath (Join-Path $here 'manifest.json') -Raw -Encoding UTF8 | ConvertFrom-Json
} catch {
    Write-Host ((T 'R_NoManifest') -f $_.Exception.Message) -ForegroundColor Red
    exit 1
}

$name = $m.app.name
Write-Host ((T 'R_Title') -f $name, $m.app.version)
Write-Host ''

# 1. The program.
$inst = $m.installer
if ($SoloDatos) {
    Write-Host (T 'R_SkipProgram')
} elseif ($inst -and $inst.kind -eq 'msi') {
    Step ((T 'R_InstallMsi') -f $name) {
        $msiArgs = @('/i', ('"' + (Join-Path $here $inst.msiPath) + '"'))
        # Transforms embedded in the package (":name") stay as they are; the others travel beside the script.
        $transforms = @($inst.transforms | ForEach-Object { if ($_.StartsWith(':')) { $_ } else { Join-Path $here $_ } })
        if ($transforms.Count -gt 0) { $msiArgs += ('TRANSFORMS="' + ($transforms -join ';') + '"') }
        $features = @($inst.features | Where-Object { $_ })
        if ($features.Count -gt 0) { $msiArgs += ('ADDLOCAL=' + ($features -join ',')) }
        Check-Exit (Start-Process msiexec.exe -ArgumentList $msiArgs -Wait -PassThru).ExitCode
    }
} elseif ($inst -and $inst.kind -eq 'bundle') {
    Step ((T 'R_InstallBundle') -f $name) {
        Check-Exit (Start-Process -FilePath (Join-Path $here $inst.installerPath) -Wait -PassThru).ExitCode
    }
} elseif ($m.winget -and $m.winget.id) {
    Step ((T 'R_InstallWinget') -f $name, $m.winget.id) {
        & winget install --id $m.winget.id -e
        Check-Exit $LASTEXITCODE
    }
} else {
    Write-Host ((T 'R_InstallManual') -f $name) -ForegroundColor Yellow
    if ($m.app.website) { Write-Host ((T 'R_Website') -f $m.app.website) }
}

# 2. Settings folders, into this machine's profile: the user's name may differ from the old one.
foreach ($s in $m.settings) {
    Step ((T 'R_Settings') -f $s.relativePath) {
        $folder = switch ($s.baseToken) {
            '%APPDATA%'      { 'ApplicationData' }
            '%LOCALAPPDATA%' { 'LocalApplicationData' }
            '%PROGRAMDATA%'  { 'CommonApplicationData' }
        }
        $target = if ($folder) { Join-Path ([Environment]::GetFolderPath($folder)) $s.relativePath } else { $s.originalPath }
        $items = Get-ChildItem -LiteralPath (Join-Path $here $s.archivePath) -Force -ErrorAction Stop
        New-Item -ItemType Directory -Force -Path $target | Out-Null
        $items | Copy-Item -Destination $target -Recurse -Force -ErrorAction Stop
    }
}

# 3. Registry keys.
foreach ($r in $m.registry) {
    Step ((T 'R_Registry') -f $r.key) {
        & reg.exe import (Join-Path $here $r.file)
        Check-Exit $LASTEXITCODE
    }
}

if ($m.skipped) {
    Write-Host ''
    Write-Host (T 'R_SkippedAtBackup')
    foreach ($k in $m.skipped) { Write-Host "  $k" }
}

Write-Host ''
Write-Host ((T 'R_Summary') -f $script:done, $script:failed)
if ($script:failed -gt 0) { exit 1 }
exit 0
