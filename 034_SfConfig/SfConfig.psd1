@{
    RootModule        = 'SfConfig.dll'
    ModuleVersion     = '1.0.0'
    GUID              = '0d6f1c52-8e7b-4b8a-a4d3-71c9e2f05a36'
    Description       = 'Creates and joins a StorageZone and manages its passphrase.'
    CmdletsToExport   = @('New-SfConfig', 'New-Zone', 'Join-Zone', 'Reset-Passphrase', 'Update-Passphrase')
    FunctionsToExport = @()
    VariablesToExport = @()
    AliasesToExport   = @()
}
