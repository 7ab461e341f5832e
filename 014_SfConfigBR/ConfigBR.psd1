@{
    RootModule        = 'ConfigBR.dll'
    ModuleVersion     = '1.0.0'
    GUID              = '5b0c3f7e-6a43-4c1e-9a0e-2f7d8c1b4e21'
    Description       = 'Backs up, restores and joins a StorageZone configuration.'
    CmdletsToExport   = @('Get-SfConfig', 'Set-SfConfig', 'Join-SfConfig')
    FunctionsToExport = @()
    VariablesToExport = @()
    AliasesToExport   = @()
}
