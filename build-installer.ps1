<#
.SYNOPSIS
Builds publish/ClipBowlSetup.exe with ClipBowl.exe inside it.

.DESCRIPTION
Publishes the app (001_ClipBowl) for win-x64 as one ClipBowl.exe, framework-dependent unless
-SelfContained is given, puts it in 002_ClipBowlSetup/payload/ and builds the setup, which
embeds it as the resource ClipBowl.payload. With -SelfContained the app carries its own .NET
runtime, and the setup also embeds the ClipBowl.selfcontained marker, so it doesn't ask for the
desktop runtime. The payload folder is emptied afterwards, so plain builds stay without it.

Runs in Windows PowerShell or pwsh (on Linux: dotnet tool install -g PowerShell).
#>
param(
    [switch]$SelfContained
)

$ErrorActionPreference = 'Stop'
Set-Location $PSScriptRoot
$publish = Join-Path $PSScriptRoot 'publish'
$payload = Join-Path $PSScriptRoot '002_ClipBowlSetup/payload'
$selfContainedValue = if ($SelfContained) { 'true' } else { 'false' }

dotnet publish 001_ClipBowl/ClipBowl.csproj -c Release -r win-x64 --self-contained $selfContainedValue `
    -p:PublishSingleFile=true -p:IncludeNativeLibrariesForSelfExtract=true -o (Join-Path $publish 'app')
if ($LASTEXITCODE -ne 0) { throw 'Publishing ClipBowl failed.' }

try {
    New-Item -ItemType Directory -Force $payload | Out-Null
    Copy-Item (Join-Path $publish 'app/ClipBowl.exe') $payload
    if ($SelfContained) { Set-Content (Join-Path $payload 'ClipBowl.selfcontained') 'self-contained' }

    # A full rebuild, so a payload or marker left out this time is not kept from the last one.
    dotnet build 002_ClipBowlSetup/ClipBowlSetup.csproj -c Release --no-incremental -o $publish
    if ($LASTEXITCODE -ne 0) { throw 'Building the setup failed.' }
}
finally {
    Remove-Item $payload -Recurse -Force -ErrorAction SilentlyContinue
}

Write-Host "Built $(Join-Path $publish 'ClipBowlSetup.exe')"
