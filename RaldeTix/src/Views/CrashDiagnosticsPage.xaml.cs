/*
 * Runs two background jobs off the UI thread: a recent hardware-record report, started on each
 * navigation and by its refresh button, and a crash analysis over local event records or a
 * user-picked kernel dump. Each job keeps its cancellation source in a field that also serves as a
 * busy flag, so starting a job while one is already running returns at once. Leaving the page
 * cancels both jobs. Results, cancellations and failures are written into text blocks, and finally
 * blocks restore the controls.
 */
using RaldeTix.Native;
using RaldeTix.Services.CrashDiagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WinRT.Interop;

namespace RaldeTix.Views;

public sealed partial class CrashDiagnosticsPage : Page
{
    private CancellationTokenSource? _run;
    private CancellationTokenSource? _wheaRead;

    public CrashDiagnosticsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await RefreshWheaAsync();
    }

    private async void Whea_Click(object sender, RoutedEventArgs e) => await RefreshWheaAsync();

    private async Task RefreshWheaAsync()
    {
        // A read already in flight makes this a no-op, so returning to the page or clicking
        // refresh never starts a second read.
        if (_wheaRead != null) return;
        using CancellationTokenSource request = new();
        _wheaRead = request;
        WheaButton.IsEnabled = false;
        WheaText.Text = "正在读取近 30 天的本机硬件记录…";
        try
        {
            string report = await Task.Run(() => WheaReport.Recent(request.Token), request.Token);
            // OnNavigatedFrom clears the field before cancelling. A read that finishes after the
            // user left finds the field null or holding a newer request, and then leaves the text
            // alone.
            if (_wheaRead == request) WheaText.Text = report;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (_wheaRead == request) WheaText.Text = "硬件记录未能读取（" + ex.GetType().Name + "），可点击刷新重试。";
        }
        finally
        {
            // Only the request that still owns the field resets it. Otherwise a stale read could
            // re-enable the button while a newer read is running.
            if (_wheaRead == request)
            {
                _wheaRead = null;
                WheaButton.IsEnabled = true;
            }
        }
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e) => await RunAsync(AnalysisMode.Logs);

    private async void DumpPick_Click(object sender, RoutedEventArgs e) => await RunAsync(AnalysisMode.Dump);

    private void Cancel_Click(object sender, RoutedEventArgs e) => _run?.Cancel();

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _run?.Cancel();
        // Clearing the field before cancelling marks the in-flight read as abandoned for the
        // ownership checks in RefreshWheaAsync. It also lets the next navigation start a fresh
        // read.
        CancellationTokenSource? request = _wheaRead;
        _wheaRead = null;
        request?.Cancel();
        base.OnNavigatedFrom(e);
    }

    private async Task RunAsync(AnalysisMode mode)
    {
        bool dumpMode = mode == AnalysisMode.Dump;
        // Without a main window there is no handle for the picker, so the run is skipped even in
        // log mode.
        if (_run != null || App.MainWindow == null) return;
        using CancellationTokenSource request = new();
        _run = request;
        AnalyzeButton.IsEnabled = DumpPickButton.IsEnabled = DebuggerInput.IsEnabled = false;
        ProgressRing ring = dumpMode ? DumpBusyRing : BusyRing;
        Button cancel = dumpMode ? DumpCancelButton : CancelButton;
        try
        {
            string? path = dumpMode ? FolderPickerDialog.PickCrashDump(WindowNative.GetWindowHandle(App.MainWindow)) : null;
            // A dismissed picker yields null. Returning here still runs the finally block, which
            // re-enables the inputs.
            if (dumpMode && path == null) return;
            request.Token.ThrowIfCancellationRequested();
            // The debugger text is read here on the UI thread, because the worker lambda must not
            // touch controls.
            string debugger = DebuggerInput.Text;
            ring.IsActive = true;
            cancel.Visibility = Visibility.Visible;
            ReportText.Text = "正在分析…";
            StatusText.Text = dumpMode ? "正在读取转储头及本机事件记录。" : "正在读取本机事件记录。";
            // path is non-null only in dump mode, so it selects dump analysis. Otherwise the event
            // records are analysed with the debugger text.
            string report = await Task.Run(() => path != null
                ? CrashReport.AnalyzeDump(KernelDumpReader.Read(path, request.Token), request.Token)
                : CrashReport.Analyze(debugger, request.Token), request.Token);
            // A cancel that arrives after the worker has finished still discards its report.
            request.Token.ThrowIfCancellationRequested();
            ReportText.Text = report;
            StatusText.Text = "分析完成，可选中报告并复制。";
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            ReportText.Text = "分析已取消。";
            StatusText.Text = "未保存报告。";
        }
        catch (Exception ex)
        {
            // An InvalidDataException message is shown as is. Other failures get fixed text naming
            // the exception type.
            ReportText.Text = ex switch
            {
                InvalidDataException => ex.Message,
                UnauthorizedAccessException => "无权读取该文件。请将有权访问的转储副本放在本地目录后重试。",
                IOException => "文件无法读取，可能已移动、正被写入或被锁定。请稍后重试。",
                _ => "分析未完成（" + ex.GetType().Name + "）。",
            };
            StatusText.Text = "未修改转储或系统设置。";
        }
        finally
        {
            // Cleared without an ownership check, since no other run can start until this point.
            _run = null;
            AnalyzeButton.IsEnabled = DumpPickButton.IsEnabled = DebuggerInput.IsEnabled = true;
            ring.IsActive = false;
            cancel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Chooses the source in RunAsync: Dump asks the user for a file, Logs reads the local event
    /// records.
    /// </summary>
    private enum AnalysisMode
    {
        Logs = 0,
        Dump = 1,
    }
}
