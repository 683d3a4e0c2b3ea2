# Ixvitec Access's script, which IxvitecLauncher.exe runs from the install folder.
param([switch]$StartHidden)

Write-Host ("Ixvitec Access has started" + $(if ($StartHidden) { ", hidden" } else { "" }) + ".")
