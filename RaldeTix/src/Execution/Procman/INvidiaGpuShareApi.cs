/*
 * Disposable API that reads NvidiaGpuShareInfo and writes a percent against an expected prior
 * value.
 */
using RaldeTix.Services;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Execution.Procman;

internal interface INvidiaGpuShareApi : IDisposable
{
    NvidiaGpuShareInfo Read();
    void Write(NvidiaGpuShareInfo expected, int percent);
}
