# Copies the staged release over the client once the updater run (ProcessId) has ended.
# On failure only the error's message goes to stderr, on one line, for the worker to report.
param([int]$ProcessId, [string]$Source, [string]$Target)
$ErrorActionPreference = 'Stop'
try {
  # The run may have ended already; there is nothing to wait for then.
  Wait-Process -Id $ProcessId -ErrorAction SilentlyContinue
  $root = (Resolve-Path -LiteralPath $Source).ProviderPath
  Get-ChildItem -LiteralPath $root -Recurse -File | ForEach-Object {
    $destination = Join-Path $Target $_.FullName.Substring($root.Length)
    New-Item -ItemType Directory -Force -Path (Split-Path $destination) | Out-Null
    Copy-Item -LiteralPath $_.FullName -Destination $destination -Force
  }
} catch {
  [Console]::Error.WriteLine($_.Exception.Message)
  exit 1
}
