/*
 * Declares an import and export service that takes the database factory but has no members.
 */
using Microsoft.EntityFrameworkCore;

namespace EvlaVo.Services.Data;

internal sealed class ImportExportService(IDbContextFactory<EvlaVoDbContext> dbFactory);
