/*
 * Disposable starter for one operation, covariant in its async-result type.
 */
using System;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal interface IOperationInteracter<out TAsyncResult> : IDisposable
    {
        TAsyncResult InvokeAsync();
    }
}
