# ValidateServices.ps1 - lists the Experion services of this station with their start mode and
# state, and names any service that is Disabled but still running.
$services = Get-CimInstance -ClassName Win32_Service |
    Where-Object { $_.DisplayName -like '*Experion*' } |
    Sort-Object DisplayName

Write-Host "Experion services: $(@($services).Count)"
$services | Format-Table Name, DisplayName, StartMode, State -AutoSize | Out-String | Write-Host

$disabledRunning = @($services | Where-Object { $_.StartMode -eq 'Disabled' -and $_.State -eq 'Running' })
if ($disabledRunning.Count -gt 0) {
    Write-Host "Disabled but still running:" -ForegroundColor Red
    foreach ($service in $disabledRunning) {
        Write-Host "  $($service.Name) ($($service.DisplayName))" -ForegroundColor Red
    }
}
else {
    Write-Host "No disabled Experion service is running." -ForegroundColor Green
}

Read-Host "Press Enter to close"
