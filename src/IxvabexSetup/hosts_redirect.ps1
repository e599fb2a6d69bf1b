# Points the official Wizard101 hosts at this PC (127.0.0.1) in the Windows hosts
# file, so the client talks to the local server. Lines already there are kept.
# Run elevated: the setup and the launcher start it with administrator rights.
$hostsFile = "$env:SystemRoot\System32\drivers\etc\hosts"
$names = @("patch-en.eu.wizard101.com", "login-en.eu.wizard101.com", "www.wizard101.com")
$lines = Get-Content $hostsFile
foreach ($name in $names) {
    if (-not ($lines -match "^\s*127\.0\.0\.1\s+$([regex]::Escape($name))\s*$")) {
        Add-Content -Path $hostsFile -Value "127.0.0.1 $name"
    }
}
ipconfig /flushdns | Out-Null
