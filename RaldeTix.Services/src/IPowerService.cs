namespace RaldeTix.Services;

public interface IPowerService
{
    Task<List<PowerSchemeInfo>> GetSchemesAsync();
    /// <summary>
    /// Passing the Ultimate Performance template GUID switches to the imported copy, importing it
    /// first when needed; its real GUID is kept in AppSettings.UltimatePowerSchemeGuid.
    /// </summary>
    Task<OperationResult> SetSchemeAsync(string schemeGuid);
    Task<OperationResult> ImportNoPowerSaveSchemeAsync();
    Task<OperationResult> EnsureNoPowerSaveSchemeNameAsync();
    Task<bool> IsHibernateEnabledAsync();
    Task<OperationResult> SetHibernateAsync(bool enable);
    Task<List<HeteroPolicyInfo>> GetHeteroPoliciesAsync();
    Task<OperationResult> SetHeteroPolicyAsync(string settingGuid, int value);
    Task<OperationResult> SetHeteroPolicyValuesAsync(string settingGuid, int acValue, int dcValue);
    Task<OperationResult> PreferIntelPcoresAsync();
    Task<OperationResult> RestoreIntelPcoresAsync();
}
