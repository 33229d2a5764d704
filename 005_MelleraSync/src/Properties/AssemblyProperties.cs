namespace Mellera.Sync.Properties
{
    /// <summary>
    /// The Properties namespace that SyncEngine and 008's GeneralSettings import. The engine keeps
    /// no settings or resources here: its settings are in the settings database (ApplicationHelper)
    /// and its texts in Mellera.Sync.BaseResources.
    /// </summary>
    public static class AssemblyProperties
    {
    }
}
