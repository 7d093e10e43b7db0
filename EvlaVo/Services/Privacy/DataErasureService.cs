using EvlaVo.Services.Data;
using EvlaVo.Services.Maintenance;
using EvlaVo.Services.System;
using Microsoft.EntityFrameworkCore;

namespace EvlaVo.Services.Privacy;

/// <summary>
/// Only tempDir is required; the recordings, images, references and reports folders may each be
/// null.
/// </summary>
internal sealed class DataErasureService(
    IMaintenanceGate gate,
    IDbContextFactory<EvlaVoDbContext> dbFactory,
    SettingsService settings,
    string tempDir,
    string? recordingsDir,
    string? imagesDir,
    string? referencesDir,
    string? reportsDir,
    Func<Task<bool>> quiesceReferences,
    Action resumeReferences,
    int retryDelayMs,
    int retryBudgetMs,
    Func<Task<bool>> stopEngines);
