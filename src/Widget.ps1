# Desktop widget: the junk size, Clean, and Open for the main window. It takes no mutex: that is the main window's.
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName PresentationFramework
. (Join-Path $PSScriptRoot 'CleanerCore.ps1')

$window = Read-Window 'Widget.xaml'
$size = $window.FindName('SizeText')
$clean = $window.FindName('CleanButton')
$open = $window.FindName('OpenButton')

$size.Text = "Junk: $(Format-MB (Measure-Junk).Bytes)"
$clean.Add_Click({ $size.Text = "Freed $(Format-MB (Clear-Junk))" })
# The launcher with no argument opens the main window, or focuses it when it is open.
$open.Add_Click({ Start-Process -FilePath $env:PCCLEANER_EXE })
$window.ShowDialog() | Out-Null
