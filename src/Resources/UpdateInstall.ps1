# Updatehelfer des Haushaltsplans. UpdateInstaller schreibt dieses Skript mit job.json in einen
# eigenen Ordner und startet es zweimal: mit -VerifyOnly prüft es nur das Setup (Exitcode 0, sonst
# 1 mit dem Grund auf stderr); ohne -VerifyOnly meldet es über ReadyFile seine Bereitschaft, wartet
# auf das Ende des Programms, führt das Setup aus und startet das Programm neu.
param(
    [Parameter(Mandatory = $true)][string]$JobFile,
    [switch]$VerifyOnly
)
$ErrorActionPreference = 'Stop'
$logFile = Join-Path $PSScriptRoot 'UpdateInstall.log'

function Write-Log([string]$text) {
    Add-Content -LiteralPath $logFile -Value ((Get-Date).ToString('yyyy-MM-dd HH:mm:ss') + ' ' + $text) -Encoding UTF8
}

function Test-Installer($job) {
    if (-not (Test-Path -LiteralPath $job.Installer -PathType Leaf)) { throw "Das Setup fehlt: $($job.Installer)" }
    $hash = (Get-FileHash -LiteralPath $job.Installer -Algorithm SHA256).Hash
    if ($hash -ne $job.ExpectedHash) { throw "Die SHA-256-Prüfung ist fehlgeschlagen (erwartet $($job.ExpectedHash), gefunden $hash)." }
    $signature = Get-AuthenticodeSignature -LiteralPath $job.Installer
    if ($signature.Status -ne 'Valid') { throw "Das Setup trägt keine gültige Herausgebersignatur ($($signature.Status))." }
    Write-Log ("Setup geprüft: SHA-256 stimmt, signiert von " + $signature.SignerCertificate.Subject)
}

try {
    $job = Get-Content -LiteralPath $JobFile -Raw -Encoding UTF8 | ConvertFrom-Json
    Write-Log ("Auftrag: Version $($job.ExpectedVersion), Setup $($job.Installer), Sicherung $($job.BackupFile)" + $(if ($VerifyOnly) { ' (nur Prüfung)' } else { '' }))
    Test-Installer $job
}
catch {
    Write-Log ("Abbruch: " + $_.Exception.Message)
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
if ($VerifyOnly) { exit 0 }

try {
    New-Item -ItemType File -Path $job.ReadyFile -Force | Out-Null
    Write-Log "Bereit. Warte auf das Ende des Programms (Prozess $($job.ParentId))."
    Wait-Process -Id $job.ParentId -ErrorAction SilentlyContinue
    $setup = Start-Process -FilePath $job.Installer -Wait -PassThru
    Write-Log "Setup beendet mit Exitcode $($setup.ExitCode)."
    $exe = [System.IO.Path]::ChangeExtension($job.Exe, '.exe')
    if (Test-Path -LiteralPath $exe -PathType Leaf) {
        Start-Process -FilePath $exe
        Write-Log "Programm neu gestartet: $exe"
    }
    else { Write-Log "Programm nicht gefunden: $exe" }
    exit $setup.ExitCode
}
catch {
    Write-Log ("Fehler: " + $_.Exception.Message)
    exit 1
}
