using EvlaVo.Services.Data;
using EvlaVo.Services.Maintenance;
using Microsoft.EntityFrameworkCore;

namespace EvlaVo.Services.Privacy;

/// <summary>
/// Depends only on the database context factory and the maintenance gate.
/// </summary>
internal sealed class GdprExportService(IDbContextFactory<EvlaVoDbContext> dbFactory, IMaintenanceGate gate);
