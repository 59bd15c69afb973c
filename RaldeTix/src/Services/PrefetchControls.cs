/*
 * Switches the Windows memory-manager ApplicationPreLaunch setting off and back on by running
 * PowerShell through the injected execute delegate, re-reading the real state after each step.
 * DisableAsync stores the state it found as "0" or "1" under State/MMAgent/ApplicationPreLaunch
 * before it writes. RestoreAsync applies that record and deletes it only after a re-read matches.
 * A PrefetchWriteAttempt passed in by the caller lets a failure after a write was sent be reported
 * as an unknown outcome.
 */
namespace RaldeTix.Services;

/// <summary>
/// Records whether a write command was sent; Mark is called before execute, so any exception after
/// it yields OutcomeUnknown instead of a plain failure.
/// </summary>
internal sealed class PrefetchWriteAttempt
{
    private bool attempted;
    internal void Mark()=>attempted=true;
    internal OperationResult Fail(string message)=>attempted
        ? new OperationResult{Message=message+" 已尝试写入，结果待核对；已有备份保留。",OutcomeUnknown=true}
        : OperationResult.Fail(message+" 本次未写入预读取设置；请重新检测后再试。");
}
internal sealed class ApplicationPreLaunchControl(TweakBackupStore backups,Func<string,Task<(int Code,string StandardOutput,string StandardError)>> execute)
{
    /// <summary>
    /// Throws unless the property is a bool, then prints it as 0 or 1 for Parse.
    /// </summary>
    internal const string Query="$ErrorActionPreference='Stop'; $m=Get-MMAgent -ErrorAction Stop; if ($m.ApplicationPreLaunch -isnot [bool]) { throw 'ApplicationPreLaunch state unavailable' }; [int]$m.ApplicationPreLaunch";
    internal static string Command(bool enable)=>"$ErrorActionPreference='Stop'; "+(enable?"Enable":"Disable")+"-MMAgent -ApplicationPreLaunch -ErrorAction Stop";
    /// <summary>
    /// A nonzero exit code, or trimmed output other than "0" or "1", gives null; for example code 0
    /// with output " 1\n" gives true.
    /// </summary>
    internal static bool?Parse(int code,string output)=>code==0?output?.Trim()switch{"0"=>false,"1"=>true,_=>null}:null;
    private static string Diagnostic((int Code,string StandardOutput,string StandardError)result)=>$"PowerShell 退出码 {result.Code}；标准错误：{Bound(result.StandardError)}；标准输出：{Bound(result.StandardOutput)}";
    private async Task<bool> ReadAsync(){var result=await execute(Query);return Parse(result.Code,result.StandardOutput) is {} value?value:throw new IOException("ApplicationPreLaunch 状态无法读取："+Diagnostic(result));}
    internal async Task<OperationResult> DisableAsync(PrefetchWriteAttempt? attempt=null)
    {
        attempt??=new();
        try
        {
            bool original=await ReadAsync();
            // An existing record with any data other than "0" or "1" stops the run here, before
            // SaveStrict writes over it.
            if(backups.GetStrict("State","MMAgent","ApplicationPreLaunch") is {} recorded&&recorded.Data is not("0"or"1"))throw new InvalidDataException("ApplicationPreLaunch 原状态备份无效。");
            backups.SaveStrict(new(){Hive="State",KeyPath="MMAgent",ValueName="ApplicationPreLaunch",ValueKind=Microsoft.Win32.RegistryValueKind.String,Data=original?"1":"0",CreatedAt=DateTimeOffset.Now});
            Log.Info($"预读取：ApplicationPreLaunch 原状态={original}；仅操作此 MMAgent 参数，不停止或禁用 SysMain。");
            // When the setting is already off, no command runs and the attempt stays unmarked, but
            // the re-read below still checks the state.
            if(original)
            {
                attempt.Mark();var result=await execute(Command(false));
                if(result.Code!=0)throw new IOException("定向关闭失败："+Diagnostic(result));
            }
            bool disabled=await ReadAsync();
            Log.Info("预读取：ApplicationPreLaunch 关闭后复检="+disabled);
            if(disabled)throw new IOException("ApplicationPreLaunch 复检仍为开启。");
            return OperationResult.Ok("ApplicationPreLaunch 实际状态已关闭；SysMain 未执行停止或禁用。");
        }
        catch(Exception ex){Log.Error("ApplicationPreLaunch 定向关闭失败",ex);return attempt.Fail(ex.Message);}
    }
    internal async Task<OperationResult> RestoreAsync()
    {
        try
        {
            if(backups.GetStrict("State","MMAgent","ApplicationPreLaunch") is not {} backup)return OperationResult.Skip("没有 ApplicationPreLaunch 原状态记录，未猜测或改动该 MMAgent 开关。");
            if(backup.Data is not("0"or"1"))throw new InvalidDataException("ApplicationPreLaunch 原状态备份无效。");
            bool expected=backup.Data=="1";
            // The command runs only when the current state differs from the record, and the record
            // is removed only after the second read matches, so a failed restore keeps it for a
            // retry.
            if(await ReadAsync()!=expected)
            {
                var result=await execute(Command(expected));
                if(result.Code!=0)throw new IOException("还原失败："+Diagnostic(result));
            }
            if(await ReadAsync()!=expected)throw new IOException("ApplicationPreLaunch 还原后复检不匹配。");
            backups.RemoveStrict("State","MMAgent","ApplicationPreLaunch");Log.Info("预读取：ApplicationPreLaunch 已按原状态还原并复检："+expected);
            return OperationResult.Ok("已恢复 ApplicationPreLaunch 修改前的状态；SysMain 未执行停止或禁用。");
        }
        catch(Exception ex){Log.Error("ApplicationPreLaunch 还原失败",ex);return OperationResult.Fail(ex.Message+"；原状态记录保留，可重试。");}
    }
    /// <summary>
    /// Collapses whitespace runs to single spaces and cuts the text to 180 characters plus an
    /// ellipsis; blank text becomes "无".
    /// </summary>
    internal static string Bound(string text){if(string.IsNullOrWhiteSpace(text))return"无";var clean=string.Join(" ",text.Trim().Split((char[])null!,StringSplitOptions.RemoveEmptyEntries));return clean.Length<=180?clean:clean[..180]+"…";}
}
