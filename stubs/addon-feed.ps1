<#
.SYNOPSIS
A stand-in for the maker's add-on server, for trying the game recorder add-on without it.

.DESCRIPTION
Serves, on http://localhost:<Port>/ only, the add-on feed addons.json in the shape AddonFeed and
GameRecorderManifest (001_ClipBowl/src/Services/Addons/AddonModels.cs) declare, and the package it
names. The feed's Url points back at this server, and its Sha256 and SizeBytes are worked out from
the package when the script starts. A package is any zip that holds an ffmpeg.exe at any depth,
such as a Windows build of ffmpeg as downloaded.

Point ClipBowl at it, while ClipBowl is closed, with this line in %LOCALAPPDATA%\ClipBowl\settings.json:
    "AddonFeedUrl": "http://localhost:<Port>/addons.json",
Ctrl+C stops it. Runs in Windows PowerShell or pwsh.
#>
param(
    [Parameter(Mandatory)][string]$Package,
    [string]$Version = '1.0.0',
    [int]$Port = 8765
)

$ErrorActionPreference = 'Stop'
if (-not (Test-Path -LiteralPath $Package -PathType Leaf)) { throw "No package file at '$Package'." }
$Package = (Resolve-Path -LiteralPath $Package).Path
$base = "http://localhost:$Port/"
$feed = [Text.Encoding]::UTF8.GetBytes((ConvertTo-Json -Depth 3 @{
    GameRecorder = [ordered]@{
        Version   = $Version
        Url       = "${base}GameRecorder.zip"
        Sha256    = (Get-FileHash -LiteralPath $Package -Algorithm SHA256).Hash
        SizeBytes = (Get-Item -LiteralPath $Package).Length
    }
}))

$listener = [Net.HttpListener]::new()
$listener.Prefixes.Add($base)
$listener.Start()
Write-Host "Serving ${base}addons.json for $Package; Ctrl+C stops."
try {
    while ($true) {
        # Waiting in short steps lets Ctrl+C through.
        $next = $listener.GetContextAsync()
        while (-not $next.AsyncWaitHandle.WaitOne(500)) { }
        $context = $next.GetAwaiter().GetResult()
        $request = "$($context.Request.HttpMethod) $($context.Request.Url.AbsolutePath)"
        $response = $context.Response
        try {
            switch ($context.Request.Url.AbsolutePath) {
                '/addons.json' {
                    $response.ContentType = 'application/json'
                    $response.ContentLength64 = $feed.Length
                    $response.OutputStream.Write($feed, 0, $feed.Length)
                }
                '/GameRecorder.zip' {
                    $file = [IO.File]::OpenRead($Package)
                    try {
                        $response.ContentType = 'application/zip'
                        $response.ContentLength64 = $file.Length
                        $file.CopyTo($response.OutputStream)
                    }
                    finally { $file.Dispose() }
                }
                default { $response.StatusCode = 404 }
            }
            Write-Host "$request $($response.StatusCode)"
        }
        catch { Write-Host "$request failed: $($_.Exception.Message)" }
        finally { $response.Close() }
    }
}
finally { $listener.Close() }
