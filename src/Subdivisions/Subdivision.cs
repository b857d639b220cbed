/*
 * Stores subdivisions, each tied to a country by CountryId, with a matching DTO and a repository
 * offering lookup by code, counting and listing. Count and list share ApplyFilter, so a page and
 * its total agree. Listing sorts by a dynamic property string, Name by default, and then pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.CountryData.Subdivisions;

public class Subdivision
{
    public Guid Id { get; set; }

    /// <summary>
    /// The seed sets this to the parent country's Id.
    /// </summary>
    public Guid CountryId { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public class SubdivisionDto
{
    public Guid Id { get; set; }

    public Guid CountryId { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public interface ISubdivisionRepository : IRepository<Subdivision, Guid>
{
    Task<Subdivision> GetAsync(string code);

    Task<long> GetCountAsync(string? filterText = null, Guid? countryId = null);

    Task<List<Subdivision>> GetListAsync(string? filterText = null, Guid? countryId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);
}

public class EfCoreSubdivisionRepository : EfCoreRepository<Subdivision, Guid>, ISubdivisionRepository
{
    public EfCoreSubdivisionRepository(CountryDataDbContext dbContext) : base(dbContext)
    {
    }

    /// <summary>
    /// FirstOrDefault means a duplicated code yields whichever match the query returns first, and
    /// no match throws EntityNotFoundException.
    /// </summary>
    public async Task<Subdivision> GetAsync(string code)
    {
        return await DbContext.Set<Subdivision>().FirstOrDefaultAsync(e => e.Code == code) ?? throw new EntityNotFoundException(typeof(Subdivision), code);
    }

    public async Task<long> GetCountAsync(string? filterText, Guid? countryId)
    {
        return await ApplyFilter(DbContext.Set<Subdivision>(), filterText, countryId).LongCountAsync();
    }

    public async Task<List<Subdivision>> GetListAsync(string? filterText, Guid? countryId, string? sorting, int maxResultCount, int skipCount)
    {
        return await ApplyFilter(DbContext.Set<Subdivision>(), filterText, countryId)
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(Subdivision.Name) : sorting)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync();
    }

    /// <summary>
    /// Free text matches Code or Name. The country test applies only when countryId has a value, so
    /// null lists subdivisions of every country.
    /// </summary>
    protected virtual IQueryable<Subdivision> ApplyFilter(IQueryable<Subdivision> query, string? filterText, Guid? countryId)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Code.Contains(filterText!) || e.Name.Contains(filterText!))
            .WhereIf(countryId.HasValue, e => e.CountryId == countryId);
    }
}
