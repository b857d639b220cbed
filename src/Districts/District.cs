using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Ixtetor.Galralin.CountryData.Subdivisions;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.CountryData.Districts;

public class District
{
    public Guid Id { get; set; }

    public Guid SubdivisionId { get; set; }

    public int NumericCode { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string ConcurrencyStamp { get; set; } = null!;
}

public class DistrictWithNavigationProperties
{
    public District District { get; set; } = null!;

    public Subdivision? Subdivision { get; set; }
}

public interface IDistrictRepository : IRepository<District, Guid>
{
    Task<District> GetAsync(string code);

    Task<DistrictWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id);

    Task<long> GetCountAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? subdivisionId = null);

    Task<List<District>> GetListAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? subdivisionId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);

    Task<List<DistrictWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? subdivisionId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);
}

public class EfCoreDistrictRepository : EfCoreRepository<District, Guid>, IDistrictRepository
{
    public EfCoreDistrictRepository(CountryDataDbContext dbContext) : base(dbContext)
    {
    }

    public async Task<District> GetAsync(string code)
    {
        return await DbContext.Set<District>().FirstOrDefaultAsync(e => e.Code == code) ?? throw new EntityNotFoundException(typeof(District), code);
    }

    public async Task<DistrictWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id)
    {
        var district = await GetAsync(id);
        return new DistrictWithNavigationProperties { District = district, Subdivision = await DbContext.Set<Subdivision>().FindAsync(district.SubdivisionId) };
    }

    public async Task<long> GetCountAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? subdivisionId)
    {
        return await ApplyFilter(DbContext.Set<District>(), filterText, numericCodeMin, numericCodeMax, code, name, subdivisionId).LongCountAsync();
    }

    public async Task<List<District>> GetListAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? subdivisionId, string? sorting, int maxResultCount, int skipCount)
    {
        return await ApplyFilter(DbContext.Set<District>(), filterText, numericCodeMin, numericCodeMax, code, name, subdivisionId)
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(District.Name) : sorting)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync();
    }

    /// <summary>
    /// Filters, sorts and pages as GetListAsync does, then carries each row's subdivision.
    /// </summary>
    public async Task<List<DistrictWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? subdivisionId, string? sorting, int maxResultCount, int skipCount)
    {
        var districts = await GetListAsync(filterText, numericCodeMin, numericCodeMax, code, name, subdivisionId, sorting, maxResultCount, skipCount);
        var subdivisionIds = districts.Select(e => e.SubdivisionId).Distinct().ToList();
        var subdivisions = await DbContext.Set<Subdivision>().Where(e => subdivisionIds.Contains(e.Id)).ToDictionaryAsync(e => e.Id);
        return districts.Select(e => new DistrictWithNavigationProperties { District = e, Subdivision = subdivisions.GetValueOrDefault(e.SubdivisionId) }).ToList();
    }

    protected virtual IQueryable<District> ApplyFilter(IQueryable<District> query, string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? subdivisionId)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Code.Contains(filterText!) || e.Name.Contains(filterText!))
            .WhereIf(numericCodeMin.HasValue, e => e.NumericCode >= numericCodeMin!.Value)
            .WhereIf(numericCodeMax.HasValue, e => e.NumericCode <= numericCodeMax!.Value)
            .WhereIf(!string.IsNullOrWhiteSpace(code), e => e.Code.Contains(code!))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name.Contains(name!))
            .WhereIf(subdivisionId.HasValue, e => e.SubdivisionId == subdivisionId);
    }
}

public class DistrictManager
{
    protected IDistrictRepository _districtRepository;

    public DistrictManager(IDistrictRepository districtRepository)
    {
        _districtRepository = districtRepository;
    }

    public virtual async Task<District> CreateAsync(Guid subdivisionId, int numericCode, string code, string name)
    {
        var district = new District
        {
            Id = Guid.NewGuid(), SubdivisionId = subdivisionId, NumericCode = numericCode, Code = code, Name = name,
            ConcurrencyStamp = Guid.NewGuid().ToString("N")
        };
        return await _districtRepository.InsertAsync(district);
    }

    /// <summary>
    /// Refuses a ConcurrencyStamp that differs from the stored one, leaving the row unchanged.
    /// </summary>
    public virtual async Task<District> UpdateAsync(Guid id, Guid subdivisionId, int numericCode, string code, string name, string? concurrencyStamp)
    {
        var district = await _districtRepository.GetAsync(id);
        if (district.ConcurrencyStamp != concurrencyStamp)
        {
            throw new DbUpdateConcurrencyException("The district has been changed since it was read.");
        }

        district.SubdivisionId = subdivisionId;
        district.NumericCode = numericCode;
        district.Code = code;
        district.Name = name;
        district.ConcurrencyStamp = Guid.NewGuid().ToString("N");
        return await _districtRepository.UpdateAsync(district);
    }
}
