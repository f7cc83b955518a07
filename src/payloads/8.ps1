# Classic adapter tweaker: lists the physical network adapters and sets one advanced property of the chosen one.
$adapters = @(Get-NetAdapter -Physical | Sort-Object Name)
if ($adapters.Count -eq 0) { Read-Host 'No physical network adapter found. Press Enter to exit'; exit 1 }
for ($i = 0; $i -lt $adapters.Count; $i++) { Write-Host ('[{0}] {1} ({2})' -f $i, $adapters[$i].Name, $adapters[$i].InterfaceDescription) }
$adapter = $adapters[[int](Read-Host 'Adapter number')]
$props = @(Get-NetAdapterAdvancedProperty -Name $adapter.Name | Sort-Object DisplayName)
for ($i = 0; $i -lt $props.Count; $i++) { Write-Host ('[{0}] {1} = {2}' -f $i, $props[$i].DisplayName, $props[$i].DisplayValue) }
$prop = $props[[int](Read-Host 'Property number')]
if ($prop.ValidDisplayValues) { Write-Host ('Values: ' + ($prop.ValidDisplayValues -join ', ')) }
$value = Read-Host ('New value for ' + $prop.DisplayName)
try {
    Set-NetAdapterAdvancedProperty -Name $adapter.Name -DisplayName $prop.DisplayName -DisplayValue $value -ErrorAction Stop
    Write-Host 'Done.'
} catch {
    Write-Host ('Failed: ' + $_.Exception.Message)
}
Read-Host 'Press Enter to exit'
