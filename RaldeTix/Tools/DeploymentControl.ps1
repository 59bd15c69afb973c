# 安装、更新与卸载前的安全交接：请求正在运行的 RaldeTix 停止后台功能并退出（对端为 DeploymentPipe）。
# 退出码：0 交接完成；10 交接完成但保留了已应用设置或待核对记录；2 交接未完成。结果说明写入 ReportPath。
param(
    [Parameter(Mandatory = $true)][string]$InstallRoot,
    [ValidateSet('install', 'uninstall', 'uninstall-restore')][string]$Mode = 'install',
    [string]$ReportPath = ''
)
$ErrorActionPreference = 'Stop'

function Finish([int]$Code, [string]$Detail) {
    if ($ReportPath) { [System.IO.File]::WriteAllText($ReportPath, $Detail, [System.Text.UTF8Encoding]::new($false)) }
    exit $Code
}

# 仍在运行的本安装目录下的主程序。
function Running-App([string]$Exe) {
    @(Get-Process -Name 'RaldeTix' -ErrorAction SilentlyContinue | Where-Object { $_.Path -and [string]::Equals($_.Path, $Exe, [System.StringComparison]::OrdinalIgnoreCase) })
}

# 与 DeploymentPipe.NameFor 相同：完整路径去掉末尾反斜杠、转大写，取 SHA256 的前 24 个十六进制字符。
$root = [System.IO.Path]::GetFullPath($InstallRoot).TrimEnd('\')
$exe = [System.IO.Path]::Combine($root, 'RaldeTix.exe')
$sha = [System.Security.Cryptography.SHA256]::Create()
$hash = [System.BitConverter]::ToString($sha.ComputeHash([System.Text.Encoding]::UTF8.GetBytes($root.ToUpperInvariant()))).Replace('-', '')
$request = @{ 'install' = 'INSTALL/1'; 'uninstall-restore' = 'UNINSTALL/1'; 'uninstall' = 'UNINSTALL/2' }[$Mode]

$name = 'RaldeTix.Deployment.' + $hash.Substring(0, 24)
$pipe = [System.IO.Pipes.NamedPipeClientStream]::new('.', $name, [System.IO.Pipes.PipeDirection]::InOut)
try { $pipe.Connect(5000) }
catch {
    # 没有交接通道：程序未运行（或正在退出）时等它结束；仍在运行则无法安全交接。
    $deadline = [DateTime]::UtcNow.AddSeconds(30)
    while ((Running-App $exe).Count -gt 0 -and [DateTime]::UtcNow -lt $deadline) { Start-Sleep -Milliseconds 500 }
    if ((Running-App $exe).Count -gt 0) { Finish 2 '程序正在运行，但没有响应安全交接请求。请手动退出后重试。' }
    Finish 0 '程序未运行，无需交接。'
}
try {
    $writer = [System.IO.StreamWriter]::new($pipe, [System.Text.UTF8Encoding]::new($false), 1024, $true)
    $writer.AutoFlush = $true
    $reader = [System.IO.StreamReader]::new($pipe, [System.Text.Encoding]::UTF8, $false, 1024, $true)
    $writer.WriteLine($request)
    $reply = $reader.ReadLine()
}
finally { $pipe.Dispose() }
if (-not $reply -or $reply.IndexOf('|') -lt 1) { Finish 2 '交接通道没有返回结果。' }
$code = [int]$reply.Substring(0, $reply.IndexOf('|'))
$detail = [System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String($reply.Substring($reply.IndexOf('|') + 1)))
if ($code -ne 0 -and $code -ne 10) { Finish 2 $detail }
# 交接就绪后程序自行退出；等它结束，文件才可替换或移除。
$deadline = [DateTime]::UtcNow.AddMinutes(2)
while ((Running-App $exe).Count -gt 0 -and [DateTime]::UtcNow -lt $deadline) { Start-Sleep -Milliseconds 500 }
if ((Running-App $exe).Count -gt 0) { Finish 2 ($detail + "`n程序在交接后仍未退出。") }
Finish $code $detail
