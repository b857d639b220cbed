using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Ixtetor.Galralin.CountryData.Districts;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.CountryData.Subdistricts;

public class Subdistrict
{
    public Guid Id { get; set; }

    public Guid DistrictId { get; set; }

    public int NumericCode { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string ConcurrencyStamp { get; set; } = null!;
}

public class SubdistrictWithNavigationProperties
{
    public Subdistrict Subdistrict { get; set; } = null!;

    public District? District { get; set; }
}

public interface ISubdistrictRepository : IRepository<Subdistrict, Guid>
{
    Task<Subdistrict> GetAsync(string code);

    Task<SubdistrictWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id);

    Task<long> GetCountAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? districtId = null);

    Task<List<Subdistrict>> GetListAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? districtId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);

    Task<List<SubdistrictWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? districtId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);
}

public class EfCoreSubdistrictRepository : EfCoreRepository<Subdistrict, Guid>, ISubdistrictRepository
{
    public EfCoreSubdistrictRepository(CountryDataDbContext dbContext) : base(dbContext)
    {
    }

    public async Task<Subdistrict> GetAsync(string code)
    {
        return await DbContext.Set<Subdistrict>().FirstOrDefaultAsync(e => e.Code == code) ?? throw new EntityNotFoundException(typeof(Subdistrict), code);
    }

    public async Task<SubdistrictWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id)
    {
        var subdistrict = await GetAsync(id);
        return new SubdistrictWithNavigationProperties { Subdistrict = subdistrict, District = await DbContext.Set<District>().FindAsync(subdistrict.DistrictId) };
    }

    public async Task<long> GetCountAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? districtId)
    {
        return await ApplyFilter(DbContext.Set<Subdistrict>(), filterText, numericCodeMin, numericCodeMax, code, name, districtId).LongCountAsync();
    }

    public async Task<List<Subdistrict>> GetListAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? districtId, string? sorting, int maxResultCount, int skipCount)
    {
        return await ApplyFilter(DbContext.Set<Subdistrict>(), filterText, numericCodeMin, numericCodeMax, code, name, districtId)
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(Subdistrict.Name) : sorting)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync();
    }

    /// <summary>
    /// Filters, sorts and pages as GetListAsync does, then carries each row's district.
    /// </summary>
    public async Task<List<SubdistrictWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? districtId, string? sorting, int maxResultCount, int skipCount)
    {
        var subdistricts = await GetListAsync(filterText, numericCodeMin, numericCodeMax, code, name, districtId, sorting, maxResultCount, skipCount);
        var districtIds = subdistricts.Select(e => e.DistrictId).Distinct().ToList();
        var districts = await DbContext.Set<District>().Where(e => districtIds.Contains(e.Id)).ToDictionaryAsync(e => e.Id);
        return subdistricts.Select(e => new SubdistrictWithNavigationProperties { Subdistrict = e, District = districts.GetValueOrDefault(e.DistrictId) }).ToList();
    }

    protected virtual IQueryable<Subdistrict> ApplyFilter(IQueryable<Subdistrict> query, string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? districtId)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Code.Contains(filterText!) || e.Name.Contains(filterText!))
            .WhereIf(numericCodeMin.HasValue, e => e.NumericCode >= numericCodeMin!.Value)
            .WhereIf(numericCodeMax.HasValue, e => e.NumericCode <= numericCodeMax!.Value)
            .WhereIf(!string.IsNullOrWhiteSpace(code), e => e.Code.Contains(code!))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name.Contains(name!))
            .WhereIf(districtId.HasValue, e => e.DistrictId == districtId);
    }
}

public class SubdistrictManager
{
    protected ISubdistrictRepository _subdistrictRepository;

    public SubdistrictManager(ISubdistrictRepository subdistrictRepository)
    {
        _subdistrictRepository = subdistrictRepository;
    }

    public virtual async Task<Subdistrict> CreateAsync(Guid districtId, int numericCode, string code, string name)
    {
        var subdistrict = new Subdistrict
        {
            Id = Guid.NewGuid(), DistrictId = districtId, NumericCode = numericCode, Code = code, Name = name,
            ConcurrencyStamp = Guid.NewGuid().ToString("N")
        };
        return await _subdistrictRepository.InsertAsync(subdistrict);
    }

    /// <summary>
    /// Refuses a ConcurrencyStamp that differs from the stored one, leaving the row unchanged.
    /// </summary>
    public virtual async Task<Subdistrict> UpdateAsync(Guid id, Guid districtId, int numericCode, string code, string name, string? concurrencyStamp)
    {
        var subdistrict = await _subdistrictRepository.GetAsync(id);
        if (subdistrict.ConcurrencyStamp != concurrencyStamp)
        {
            throw new DbUpdateConcurrencyException("The subdistrict has been changed since it was read.");
        }

        subdistrict.DistrictId = districtId;
        subdistrict.NumericCode = numericCode;
        subdistrict.Code = code;
        subdistrict.Name = name;
        subdistrict.ConcurrencyStamp = Guid.NewGuid().ToString("N");
        return await _subdistrictRepository.UpdateAsync(subdistrict);
    }
}
