/*
 * Holds districts, each belonging to one subdivision through SubdivisionId. The repository takes
 * all its queries from EfCoreCodedRepository and supplies only two things: ParentId, the selector
 * that names the parent key, and WithNavigationProperties, which pairs a district with its loaded
 * subdivision. DistrictManager creates districts with fresh ids and stamps and guards updates with
 * the same stamp check used for countries.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Ixtetor.Galralin.CountryData.Subdivisions;
using Ixtetor.Galralin.CountryData.Shared;
using Ixtetor.Galralin.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.CountryData.Districts;

/// <summary>
/// Implements ICodedEntity so the shared filter can test NumericCode, Code and Name without knowing
/// the concrete type.
/// </summary>
public class District : ICodedEntity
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

    /// <summary>
    /// Null when no subdivision row has the district's SubdivisionId.
    /// </summary>
    public Subdivision? Subdivision { get; set; }
}

/// <summary>
/// Implemented by the shared base class's public methods with matching signatures. Its
/// subdivisionId parameter arrives there as parentId.
/// </summary>
public interface IDistrictRepository : IRepository<District, Guid>
{
    Task<District> GetAsync(string code);

    Task<DistrictWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id);

    Task<long> GetCountAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? subdivisionId = null);

    Task<List<District>> GetListAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? subdivisionId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);

    Task<List<DistrictWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, Guid? subdivisionId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);
}

public class EfCoreDistrictRepository : EfCoreCodedRepository<District, Subdivision, DistrictWithNavigationProperties>, IDistrictRepository
{
    public EfCoreDistrictRepository(CountryDataDbContext dbContext) : base(dbContext)
    {
    }

    /// <summary>
    /// Must stay a simple property access. ApplyFilter splices its body into a SQL-translated
    /// predicate, and ParentIdOf compiles it to read parent ids from loaded rows.
    /// </summary>
    protected override Expression<Func<District, Guid>> ParentId => e => e.SubdivisionId;

    protected override DistrictWithNavigationProperties WithNavigationProperties(District district, Subdivision? subdivision)
    {
        return new DistrictWithNavigationProperties { District = district, Subdivision = subdivision };
    }
}

public class DistrictManager
{
    protected IDistrictRepository _districtRepository;

    public DistrictManager(IDistrictRepository districtRepository)
    {
        _districtRepository = districtRepository;
    }

    /// <summary>
    /// The subdivision id is stored as given, and nothing here checks that it exists.
    /// </summary>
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
        // A null or outdated stamp throws before any field changes.
        if (district.ConcurrencyStamp != concurrencyStamp)
        {
            throw new DbUpdateConcurrencyException("The district has been changed since it was read.");
        }

        // An update may move the district to another subdivision.
        district.SubdivisionId = subdivisionId;
        district.NumericCode = numericCode;
        district.Code = code;
        district.Name = name;
        // Renewing the stamp refuses later updates from callers that read the old one.
        district.ConcurrencyStamp = Guid.NewGuid().ToString("N");
        return await _districtRepository.UpdateAsync(district);
    }
}
