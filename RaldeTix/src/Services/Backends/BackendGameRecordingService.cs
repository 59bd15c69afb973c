using RaldeTix.Backends;

namespace RaldeTix.Services.Backends;

/// <summary>游戏录制组件的读取与替换/恢复经 system 后端执行。</summary>
internal sealed class BackendGameRecordingService : IGameRecordingService
{
    private readonly BackendCaller _caller = new("system");

    /// <summary>
    /// Status is always read for the current game selection; callers cannot pass another scope.
    /// </summary>
    public async Task<GameRecordingSnapshot> GetStatusAsync() =>
        BackendResults.RequireData<GameRecordingSnapshot>(
            await _caller.InvokeAsync("system.game-recording.status",
                new GameInstallationArgs { Selection = GameInstallationScope.CurrentSelection }), "读取游戏录制组件状态");

    public async Task<OperationResult> ChangeAsync(GameRecordingArgs args) =>
        BackendResults.Map(await _caller.InvokeAsync("system.game-recording.change", args), "游戏录制组件");
}
