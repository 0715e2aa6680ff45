# Tests of the scripts under PowerShell 7: the cleaning core, and each window script against its XAML.
$ErrorActionPreference = 'Stop'
$src = Join-Path $PSScriptRoot '../src'
. (Join-Path $src 'CleanerCore.ps1')

function Check([string]$Name, [scriptblock]$Test) {
    try { if (& $Test) { "ok $Name" } else { "FAIL $Name" } } catch { "FAIL ${Name}: $_" }
}

$env:TMPDIR = $scratch = Join-Path ([IO.Path]::GetTempPath()) ([Guid]::NewGuid())
New-Item -ItemType Directory (Join-Path $scratch 'a/b') | Out-Null
foreach ($file in 'one.tmp', 'a/two.log', 'a/b/three.dat') { Set-Content (Join-Path $scratch $file) ('x' * 200) -NoNewline }
Check 'CleanerCore measures the temp files, clears them and then finds 0' {
    $junk = Measure-Junk
    $junk.Files -eq 3 -and $junk.Bytes -eq 600 -and (Clear-Junk) -eq 600 -and
        (Measure-Junk).Files -eq 0 -and (Measure-Junk).Bytes -eq 0 -and (Clear-Junk) -eq 0
}
Remove-Item -Recurse $scratch

foreach ($pair in @(@('PCCleaner.ps1', 'MainWindow.xaml', $true), @('Widget.ps1', 'Widget.xaml', $false))) {
    Check "$($pair[0]) parses and looks up only names that $($pair[1]) holds" {
        $tokens = $errors = $null
        [Management.Automation.Language.Parser]::ParseFile((Join-Path $src $pair[0]), [ref]$tokens, [ref]$errors) | Out-Null
        $xaml = Get-Content -Raw (Join-Path $src $pair[1])
        $names = [regex]::Matches($xaml, 'x:Name="(\w+)"') | ForEach-Object { $_.Groups[1].Value }
        $lookups = [regex]::Matches((Get-Content -Raw (Join-Path $src $pair[0])), "FindName\('(\w+)'\)") | ForEach-Object { $_.Groups[1].Value }
        $errors.Count -eq 0 -and $lookups.Count -gt 0 -and @($lookups | Where-Object { $names -notcontains $_ }).Count -eq 0
    }
    # A second launch focuses the window whose title has one of these prefixes: the app's, never the widget's.
    Check "$($pair[1]) has a title that the launcher focuses: $($pair[2])" {
        $window = ([xml](Get-Content -Raw (Join-Path $src $pair[1]))).Window
        ($window.Title -match '^(Yevora Clean|Turvex|Obbera Clean)') -eq $pair[2]
    }
}
