/*
 * Hands out the next document number for a sequence type, an optional branch and an optional
 * fiscal year. It keeps one counter row per combination and creates that row with the current
 * tenant's id on first use. The counter is incremented and saved before the number is formatted,
 * so every call uses up a number.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;

namespace SaaS.Infrastructure.Services;

/// <summary>
/// Document numbers counted per tenant, sequence type, branch and year in SequenceNumbers, for
/// example "JV-2026-00001".
/// </summary>
public class SequenceService : ISequenceService
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantContext _tenantContext;

    public SequenceService(IApplicationDbContext context, ITenantContext tenantContext)
    {
        _context = context;
        _tenantContext = tenantContext;
    }

    public async Task<string> GetNextNumberAsync(string sequenceType, int? branchId = null, int? fiscalYear = null, CancellationToken cancellationToken = default)
    {
        var sequence = await _context.SequenceNumbers.FirstOrDefaultAsync(
            s => s.SequenceType == sequenceType && s.BranchId == branchId && s.FiscalYear == fiscalYear, cancellationToken);
        if (sequence == null)
        {
            sequence = new SequenceNumber { TenantId = _tenantContext.TenantId, SequenceType = sequenceType, BranchId = branchId, FiscalYear = fiscalYear };
            _context.SequenceNumbers.Add(sequence);
        }

        sequence.LastNumber++;
        await _context.SaveChangesAsync(cancellationToken);

        // Branch 1 and no branch get no branch tag. For example, "JV" with branch 3, year 2026 and
        // counter 7 gives "JV-B3-2026-00007", and without a year it gives "JV-B3-00007".
        var prefix = branchId.HasValue && branchId != 1 ? $"{sequenceType}-B{branchId}" : sequenceType;
        return fiscalYear.HasValue ? $"{prefix}-{fiscalYear}-{sequence.LastNumber:D5}" : $"{prefix}-{sequence.LastNumber:D5}";
    }
}
