using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RaldeTix.Backends;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

namespace RaldeTix.ViewModels;

/// <summary>
/// One setting of NvSettingsCatalog: its options, the value read from the game's driver profile and
/// the value chosen to write. A PercentScale setting also takes any whole percentage in its range.
/// </summary>
public sealed partial class NvSettingRowVm : ObservableObject
{
    private (bool HasOverride, uint Value)? _current;
    private bool _syncing;

    internal NvSettingRowVm(NvSettingDef def) => Def = def;

    internal NvSettingDef Def { get; }
    public string Title => Def.Title;
    public string Description => Def.Description;
    public List<string> Options => [.. Def.Options.Select(o => o.Label)];
    public bool IsScale => Def.Kind == NvSettingKind.PercentScale;
    public double ScaleMin => Def.ScaleMin;
    public double ScaleMax => Def.ScaleMax;
    public string Note => NvDriverSettingPolicy.IsRebarSetting(Def.Id) ? NvDriverSettingPolicy.RebarSwitchNote : "";

    [ObservableProperty] private int selectedIndex = -1;
    [ObservableProperty] private double scaleValue = double.NaN;
    [ObservableProperty] private string currentText = "尚未读取。";
    [ObservableProperty] private bool isChanged;

    /// <summary>False while nothing valid is chosen (a value outside the list is shown until the user picks one).</summary>
    internal bool Chosen { get; private set; }
    /// <summary>The value to write; null deletes the override.</summary>
    internal uint? Wanted { get; private set; }
    /// <summary>The value in force: the override, or what the driver assumes without one.</summary>
    internal uint Effective => _current is { HasOverride: true } c ? c.Value : NvDriverSettingPolicy.MissingValue(Def.Id);

    internal void Load((bool HasOverride, uint Value) current)
    {
        _current = current;
        CurrentText = !current.HasOverride ? "当前：驱动默认。"
            : current.Value == NvDriverSettingPolicy.RebarV1NotSpecified ? "当前：与配套设置不一致，请重新选择后写入。"
            : Def.Options.FirstOrDefault(o => o.Value == current.Value) is { } option ? "当前：" + option.Label + "。"
            : IsScale && current.Value >= Def.ScaleMin && current.Value <= Def.ScaleMax ? $"当前：{current.Value}%。"
            : $"当前：列表外的值 {current.Value}（0x{current.Value:X8}），请重新选择后写入。";
        Choose(current.HasOverride ? current.Value : null);
    }

    /// <summary>Selects an option by value; a value neither listed nor inside a scale's range leaves nothing chosen.</summary>
    internal void Choose(uint? value)
    {
        int index = Array.FindIndex(Def.Options, o => o.Value == value);
        bool valid = index >= 0 || IsScale && value is { } v && v >= Def.ScaleMin && v <= Def.ScaleMax;
        Chosen = valid;
        Wanted = valid ? value : null;
        _syncing = true;
        try
        {
            SelectedIndex = index;
            ScaleValue = IsScale && valid && value is { } scale ? scale : double.NaN;
        }
        finally { _syncing = false; }
        IsChanged = valid && _current is { } now && Wanted != (now.HasOverride ? now.Value : null);
    }

    partial void OnSelectedIndexChanged(int value)
    {
        if (!_syncing && value >= 0 && value < Def.Options.Length) Choose(Def.Options[value].Value);
    }

    partial void OnScaleValueChanged(double value)
    {
        if (!_syncing && !double.IsNaN(value)) Choose((uint)Math.Round(Math.Clamp(value, 0, uint.MaxValue)));
    }
}

/// <summary>
/// The NVIDIA settings page: the game's driver profile settings of NvSettingsCatalog read and written
/// through the gpu backend (INvProfileService), the restore of the recorded originals
/// (gpu.driver.restore), the profile reset and the read-only lock of the driver database.
/// </summary>
public sealed partial class NvSettingsViewModel : ObservableObject
{
    private readonly INvProfileService _nv;
    private readonly Func<string, object, Task<BackendResult>> _gpu;
    private NvGpuEnvironmentInfo? _environment;
    private bool _valuesRead;
    private bool _mirroring;

    public NvSettingsViewModel() : this(ServiceLocator.NvProfile, Gpu(new BackendCaller("gpu", PageBackendSessions.Manager.Current))) { }

    internal NvSettingsViewModel(INvProfileService nv, Func<string, object, Task<BackendResult>> gpu)
    {
        _nv = nv;
        _gpu = gpu;
        foreach (var def in nv.GetSettingCatalog())
        {
            var row = new NvSettingRowVm(def);
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(NvSettingRowVm.IsChanged)) RowChanged(row); };
            Rows.Add(row);
        }
    }

    private static Func<string, object, Task<BackendResult>> Gpu(BackendCaller caller) =>
        (command, args) => caller.InvokeAsync(command, args, null, CancellationToken.None);

    public ObservableCollection<NvSettingRowVm> Rows { get; } = [];

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string environmentText = "正在读取 N 卡环境…";
    [ObservableProperty] private string shaderCacheText = "";
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private bool showNoNvidia;
    [ObservableProperty] private bool showSettings;
    [ObservableProperty] private bool canLock;
    [ObservableProperty] private bool canUnlock;
    [ObservableProperty] private bool canReset;
    [ObservableProperty] private bool canRestore;
    [ObservableProperty] private bool canEdit;
    [ObservableProperty] private bool canApply;

    /// <summary>Writes need an NVIDIA card with NVAPI and a driver database that is not locked read-only.</summary>
    private bool Writable => _environment is { IsNvidia: true, NvApiAvailable: true, DrsFilesLocked: false };

    private void UpdateState()
    {
        var env = _environment;
        ShowNoNvidia = env is { IsNvidia: false };
        ShowSettings = env is { IsNvidia: true, NvApiAvailable: true };
        CanLock = !IsBusy && env is { IsNvidia: true, DrsFilesExist: true, DrsFilesLocked: false };
        CanUnlock = !IsBusy && env is { DrsFilesExist: true, DrsFilesLocked: true };
        CanReset = CanRestore = !IsBusy && Writable;
        CanEdit = CanRestore && _valuesRead;
        CanApply = CanEdit && Rows.Any(r => r.IsChanged);
    }

    partial void OnIsBusyChanged(bool value) => UpdateState();

    /// <summary>
    /// Enabling one ReBAR version shows the other switched as the driver policy wants it (V1 on puts
    /// V2 on auto, V2 on puts V1 off), unless the other already stands there.
    /// </summary>
    private void RowChanged(NvSettingRowVm row)
    {
        if (!_mirroring && row.IsChanged && NvDriverSettingPolicy.IsRebarEnable(row.Def.Id, row.Wanted))
        {
            var (id, value) = NvDriverSettingPolicy.RebarCompanionForEnable(row.Def.Id);
            if (Rows.FirstOrDefault(r => r.Def.Id == id) is { } companion && companion.Effective != value)
            {
                _mirroring = true;
                try { companion.Choose(value); }
                finally { _mirroring = false; }
            }
        }
        UpdateState();
    }

    /// <summary>The changes to write: every setting whose chosen value differs from the one read.</summary>
    internal List<(uint Id, uint? Value)> Changes() => [.. Rows.Where(r => r.IsChanged).Select(r => (r.Def.Id, r.Wanted))];

    private async Task RunAsync(Func<Task> work)
    {
        if (IsBusy) return;
        IsBusy = true;
        try { await work(); }
        catch (Exception ex) { StatusText = ex.Message; }
        finally { IsBusy = false; }
    }

    public Task LoadAsync() => RunAsync(ReadAsync);

    private async Task ReadAsync()
    {
        _valuesRead = false;
        _environment = null;
        try
        {
            var env = _environment = await _nv.GetEnvironmentAsync();
            EnvironmentText = !env.IsNvidia ? "未检测到 NVIDIA 显卡，N 卡设置不可用。"
                : $"{env.GpuName} · 驱动 {NvDriverSettingPolicy.FormatDriver(env.DriverVersion)}"
                  + (env.NvApiAvailable ? "" : "\nNVAPI 不可用，无法读写驱动配置。")
                  + (!env.DrsFilesExist ? "\n未找到驱动配置数据库文件。"
                      : env.DrsFilesLocked ? "\n驱动配置数据库已设为只读：解除只读后才能写入、恢复或重置。" : "");
            ShaderCacheText = env.ShaderCache is { } cache ? cache.Details + "\n" + cache.Advice : "后端未返回着色器缓存大小。";
            if (!env.IsNvidia || !env.NvApiAvailable) return;
            var values = await _nv.GetGameSettingValuesAsync();
            foreach (var row in Rows)
                row.Load(values.TryGetValue(row.Def.Id, out var value) ? value : (false, 0));
            _valuesRead = true;
        }
        finally { UpdateState(); }
    }

    /// <summary>
    /// Checks the changes as the backend will (NvDriverSettingPolicy.Validate) and asks confirm to
    /// accept the ReBAR driver warning before anything is sent; a refused set is not sent.
    /// </summary>
    public Task ApplyAsync(Func<string, Task<bool>> confirmRebar) => RunAsync(async () =>
    {
        var changes = Changes();
        if (changes.Count == 0 || !Writable) return;
        var driver = _environment!.DriverVersion;
        if (NvDriverSettingPolicy.Validate(changes, driver, rebarWarningAccepted: true) is { } refused)
        {
            StatusText = refused;
            return;
        }
        bool accepted = false;
        if (NvDriverSettingPolicy.RebarWarning(driver, changes) is { } warning)
        {
            if (!await confirmRebar(warning)) return;
            accepted = true;
        }
        await FinishAsync(await _nv.ApplyGameSettingsAsync(changes, accepted), settingsChanged: true);
    });

    /// <summary>Writes back the originals the backend recorded before its first write of each setting.</summary>
    public Task RestoreAsync() => RunAsync(async () =>
        await FinishAsync(BackendResults.Map(await _gpu("gpu.driver.restore", new { }), "恢复 N 卡设置原值"), settingsChanged: true));

    public Task ResetAsync() => RunAsync(async () => await FinishAsync(await _nv.ResetDeltaProfileAsync(), settingsChanged: true));

    public Task SetLockAsync(bool readOnly) => RunAsync(async () => await FinishAsync(await _nv.SetDrsFilesReadOnlyAsync(readOnly)));

    /// <summary>
    /// Reads everything again after a write, then shows the write's own message. A driver-settings
    /// change leaves the game's shader cache stale, so it posts the GPU shader guidance.
    /// </summary>
    private async Task FinishAsync(OperationResult result, bool settingsChanged = false)
    {
        if (settingsChanged && result.Success && result.StateChanged)
            GpuShaderGuidanceSession.Shared.Publish("N 卡驱动设置已改变，游戏的着色器缓存可能失效：请到着色器页重新预热。");
        string reread = "";
        try { await ReadAsync(); }
        catch (Exception ex) { reread = "\n重新读取失败：" + ex.Message; }
        StatusText = result.Message + reread;
    }
}
