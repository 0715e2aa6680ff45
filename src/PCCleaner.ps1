# Main window: shows the junk found in the temp folder and clears it when Clean is pressed.
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName PresentationFramework
. (Join-Path $PSScriptRoot 'CleanerCore.ps1')

$window = Read-Window 'MainWindow.xaml'
$status = $window.FindName('StatusText')
$clean = $window.FindName('CleanButton')

$junk = Measure-Junk
$status.Text = "Junk found: $($junk.Files) files, $(Format-MB $junk.Bytes)"
$clean.Add_Click({
    $clean.IsEnabled = $false
    $status.Text = "Freed $(Format-MB (Clear-Junk))"
})

# Held while the window is open: the launcher's splash, /restart and second-launch focus watch it.
$mutex = New-Object System.Threading.Mutex($true, 'Local\ObberaClean.App')
try { $window.ShowDialog() | Out-Null }
finally {
    $mutex.ReleaseMutex()
    $mutex.Dispose()
}
