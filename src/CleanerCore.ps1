# Cleaning core shared by PCCleaner.ps1 and Widget.ps1: junk is the files under the user's temp folder.

function Get-JunkFiles {
    Get-ChildItem -LiteralPath ([IO.Path]::GetTempPath()) -File -Recurse -Force -ErrorAction SilentlyContinue
}

# Returns the junk's file count and total bytes.
function Measure-Junk {
    $files = @(Get-JunkFiles)
    $bytes = [long]0
    foreach ($file in $files) { $bytes += $file.Length }
    [pscustomobject]@{ Files = $files.Count; Bytes = $bytes }
}

# Removes the junk, passing over files it can't remove (in use), and returns the bytes freed.
function Clear-Junk {
    $freed = [long]0
    foreach ($file in @(Get-JunkFiles)) {
        try {
            $length = $file.Length
            Remove-Item -LiteralPath $file.FullName -Force -ErrorAction Stop
            $freed += $length
        } catch { }
    }
    $freed
}

# Loads a loose-XAML window from this folder, which is its BaseUri so that app.ico and app-bg.jpg resolve.
function Read-Window([string]$XamlFile) {
    $context = New-Object System.Windows.Markup.ParserContext
    $context.BaseUri = New-Object Uri ($PSScriptRoot + '\')
    [Windows.Markup.XamlReader]::Parse([IO.File]::ReadAllText((Join-Path $PSScriptRoot $XamlFile)), $context)
}

function Format-MB([long]$Bytes) { '{0:N1} MB' -f ($Bytes / 1MB) }
