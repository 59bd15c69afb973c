/*
 * Collects shader health for the dashboard and reduces it to one result. CheckAsync reads driver
 * status, then the NVIDIA environment and shader-cache report when relevant, then the cache
 * diagnosis, turning each exception into a message. Evaluate ranks the findings and can also be
 * called directly with data that has already been read.
 */
namespace RaldeTix.ViewModels;
using RaldeTix.Services;
using RaldeTix.Services.Backends;

internal static class DashboardShaderHealth
{
    internal static async Task<DashboardShaderHealthResult> CheckAsync(IShaderService shader,
        INvProfileService nv, Func<bool>? canContinue = null)
    {
        // Cancellation is cooperative. With no callback it never fires, and a callback that
        // returns false aborts with OperationCanceledException before the next read.
        void ThrowIfCancelled() { if (canContinue?.Invoke() == false) throw new OperationCanceledException(); }
        ShaderStatus? status = null;
        ShaderDiagnosis? diagnosis = null;
        NvShaderCacheReport? cache = null;
        var readFailures = new List<string>();
        var cacheError = "";
        ThrowIfCancelled();
        try { status = await shader.GetStatusAsync(); }
        catch (Exception ex) { readFailures.Add("驱动状态：" + ex.Message); }
        // A running game stops the check only when the caller supplied a callback; without one the
        // check continues.
        if (status?.IsGameRunning == true && canContinue != null)
        {
            RaldeTix.Services.Backends.PageBackendSessions.Manager.ObserveDelta(true);
            throw new OperationCanceledException();
        }

        // The cache is examined when status is missing, reports NVIDIA, or could not detect the
        // GPU. If GetEnvironmentAsync throws, checkCache stays true and cache stays null, so
        // Evaluate reports the cache as uncertain and appends cacheError.
        bool checkCache = status == null || status.IsNvidia || status.GpuDetectionState == ShaderGpuDetectionState.Unavailable;
        if (checkCache)
        {
            ThrowIfCancelled();
            try
            {
                var gpu = await nv.GetEnvironmentAsync();
                // This narrows the check to cases where either source reports NVIDIA.
                checkCache = gpu.IsNvidia || status?.IsNvidia == true;
                cache = gpu.ShaderCache;
            }
            catch (Exception ex) { cacheError = ex.Message; }
        }

        ThrowIfCancelled();
        try { diagnosis = await shader.DiagnoseAsync(); }
        catch (Exception ex) { readFailures.Add("缓存文件：" + ex.Message); }
        return Evaluate(status, diagnosis, cache, checkCache, cacheError, string.Join("；", readFailures));
    }

    internal static DashboardShaderHealthResult Evaluate(ShaderStatus? status, ShaderDiagnosis? diagnosis,
        NvShaderCacheReport? cache, bool checkCache, string cacheError = "", string readFailures = "")
    {
        var abnormalReasons = new List<string>();
        var uncertainSegments = new List<string>();

        bool sizeNonDefault = checkCache && cache?.HasNonDefault == true;
        // A missing or incomplete cache report counts as uncertain, but only when the cache
        // applies.
        bool uncertain = checkCache && cache?.Complete != true;

        if (sizeNonDefault)
        {
            var names = string.Join("、", (cache!.Scopes.Where(s => s.State == "custom").Select(s => s.Scope).Distinct()));
            abnormalReasons.Add($"着色器缓存大小非默认（{names}），请恢复驱动默认，避免三角洲抽帧");
        }
        if (diagnosis?.Level is ShaderDiagLevel.OldDriver or ShaderDiagLevel.CacheOverGiant)
            abnormalReasons.Add(diagnosis.Summary);
        if (status?.DriverState == ShaderDriverState.TooOld)
            abnormalReasons.Add($"驱动过老（{DisplayVersion(status)}）");
        if (status?.DriverState == ShaderDriverState.Problematic)
            abnormalReasons.Add($"问题驱动（{DisplayVersion(status)}），建议更换其他系列驱动");

        if (uncertain)
            uncertainSegments.Add(sizeNonDefault ? "部分缓存大小设置未能读取，请同时核对" : "着色器缓存大小检测不完整，无法确认是否为驱动默认" + (cacheError.Length > 0 ? "：" + cacheError : ""));

        if (readFailures.Length > 0) uncertainSegments.Add("着色器检测未完成：" + readFailures);
        else if (status == null || diagnosis == null) uncertainSegments.Add("未返回完整着色器检测结果");

        bool hasSoftFault = readFailures.Length > 0 || status == null || diagnosis == null;

        // Any abnormal reason outranks a failed read, which outranks plain uncertainty. For
        // example, full reads with an incomplete cache report give Uncertain, while a null
        // diagnosis gives CheckFailed.
        if (abnormalReasons.Count > 0 || uncertain || hasSoftFault)
            return new DashboardShaderHealthResult(
                abnormalReasons.Count > 0 ? DashboardHealthState.Abnormal : hasSoftFault ? DashboardHealthState.CheckFailed : DashboardHealthState.Uncertain,
                string.Join("；", abnormalReasons.Concat(uncertainSegments)), sizeNonDefault || uncertain, true);

        // This is reached only when status and diagnosis are both non-null. Levels other than the
        // three listed map to NotApplicable.
        DashboardHealthState state = diagnosis!.Level switch
        {
            ShaderDiagLevel.Good => DashboardHealthState.Normal,
            ShaderDiagLevel.Unverified => DashboardHealthState.Information,
            ShaderDiagLevel.Warning => DashboardHealthState.Warning,
            _ => DashboardHealthState.NotApplicable,
        };
        bool unknownUnverified = diagnosis!.CacheLayout is ShaderCacheLayout.Unknown or ShaderCacheLayout.LowTrust;
        // The version text replaces the summary only for a Good NVIDIA result that has a version
        // and a trusted layout. The last flag is false only for Warning with an unknown or
        // uncertain layout.
        return new DashboardShaderHealthResult(state,
            diagnosis.Level == ShaderDiagLevel.Good && status!.IsNvidia && status.DriverVersion.Length > 0 && !unknownUnverified ? $"正常（{DisplayVersion(status)}）" : diagnosis.Summary,
            false, diagnosis.Level != ShaderDiagLevel.Warning || (diagnosis.CacheLayout != ShaderCacheLayout.Unknown && !diagnosis.IsLayoutUncertain));
    }

    /// <summary>
    /// For example, version X with raw Y gives "X / Windows Y". An empty value on either side, or a
    /// raw value equal to the version ignoring case, gives just the version.
    /// </summary>
    private static string DisplayVersion(ShaderStatus status) =>
        status.DriverVersion.Length > 0 && status.DriverVersionRaw.Length > 0
            && !status.DriverVersionRaw.Equals(status.DriverVersion, StringComparison.OrdinalIgnoreCase)
            ? status.DriverVersion + " / Windows " + status.DriverVersionRaw
            : status.DriverVersion;
}
