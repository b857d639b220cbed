/*
 * Keeps subdistricts, each under one district through DistrictId. Its repository reuses every
 * query in EfCoreCodedRepository and contributes only the DistrictId selector and the factory that
 * pairs a subdistrict with its district, which is null when no district row matches.
 * SubdistrictManager creates rows with new ids and stamps and applies updates only when the
 * caller's stamp equals the stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Ixtetor.Galralin.CountryData.Districts;
using Ixtetor.Galralin.CountryData.Shared;
using Ixtetor.Galralin.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.CountryData.Subdistricts;

/// <summary>
/// As an ICodedEntity it is filtered by NumericCode, Code and Name in the shared ApplyFilter.
/// </summary>
public class Subdistrict : ICodedEntity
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

/// <summary>
/// The base class provides these methods, and districtId here is the base's parentId.
/// </summary>
public interface ISubdistrictRepository : IRepository<Subdistrict, Guid>
{
    Task<Subdistrict> GetAsync(string code);

    Task<SubdistrictWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id);

    Task<long> GetCountAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? districtId = null);

    Task<List<Subdistrict>> GetListAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? districtId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);

    Task<List<SubdistrictWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? districtId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);
}

public class EfCoreSubdistrictRepository : EfCoreCodedRepository<Subdistrict, District, SubdistrictWithNavigationProperties>, ISubdistrictRepository
{
    public EfCoreSubdistrictRepository(CountryDataDbContext dbContext) : base(dbContext)
    {
    }

    /// <summary>
    /// Kept as a bare member access so it works both when spliced into SQL predicates and when
    /// compiled for in-memory reads.
    /// </summary>
    protected override Expression<Func<Subdistrict, Guid>> ParentId => e => e.DistrictId;

    protected override SubdistrictWithNavigationProperties WithNavigationProperties(Subdistrict subdistrict, District? district)
    {
        return new SubdistrictWithNavigationProperties { Subdistrict = subdistrict, District = district };
    }
}

public class SubdistrictManager
{
    protected ISubdistrictRepository _subdistrictRepository;

    public SubdistrictManager(ISubdistrictRepository subdistrictRepository)
    {
        _subdistrictRepository = subdistrictRepository;
    }

    /// <summary>
    /// DistrictId is taken as given with no existence check, and the stamp is a fresh 32-character
    /// hex Guid.
    /// </summary>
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
        // Ordinal comparison, so a null stamp from the caller is refused whenever a stamp is
        // stored.
        if (subdistrict.ConcurrencyStamp != concurrencyStamp)
        {
            throw new DbUpdateConcurrencyException("The subdistrict has been changed since it was read.");
        }

        // Reassigning DistrictId moves the subdistrict under another district.
        subdistrict.DistrictId = districtId;
        subdistrict.NumericCode = numericCode;
        subdistrict.Code = code;
        subdistrict.Name = name;
        // Callers holding the previous stamp will be refused after this.
        subdistrict.ConcurrencyStamp = Guid.NewGuid().ToString("N");
        return await _subdistrictRepository.UpdateAsync(subdistrict);
    }
}
