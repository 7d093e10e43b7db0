using System;
using System.Threading.Tasks;

namespace EvlaVo.Services.AIEnhancement.LocalEngine;

/// <summary>
/// Thrown while the built-in model is still warming up for a first-time
/// pick.  Settled is the first-use check's own settle task.
/// </summary>
internal sealed class BuiltInModelWarmingUpException(
    string modelId, Task<FirstUseCheckOutcome> settled) : InvalidOperationException("AI enhancement warming up")
{
    /// <summary>
    /// The model the first-time pick is waiting on.
    /// </summary>
    internal string ModelId { get; } = modelId;
    /// <summary>
    /// Callers can await this to learn when the warm-up check has finished.
    /// </summary>
    internal Task<FirstUseCheckOutcome> Settled { get; } = settled;
}
