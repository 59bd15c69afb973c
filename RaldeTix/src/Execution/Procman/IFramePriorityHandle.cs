/*
 * Disposable handle that reads and writes integer values by property name.
 */
using RaldeTix.Execution.Procman;
using Microsoft.Win32.SafeHandles;

namespace RaldeTix.Execution.Procman;

internal interface IFramePriorityHandle : IDisposable
{
    int Read(string property);
    void Write(string property, int value);
}
