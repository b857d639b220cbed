/*
 * Provides paged lookups down a four-level hierarchy: countries, then the subdivisions of a
 * country, the districts of a subdivision and the subdistricts of a district. Each child-level
 * method first resolves its parent from the given string through the parent's repository, then
 * uses that entity's Id to scope both a count query and a page query in its own repository.
 * Results come back as PagedResultDto, with entities converted by MapToDtos from the base class.
 */
using System;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.CountryData.Countries;
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.CountryData.Subdivisions;
using Ixtetor.Galralin.CountryData.Districts;
using Ixtetor.Galralin.CountryData.Subdistricts;

namespace Ixtetor.Galralin.CountryData.CountryLookup;

public class CountryLookupAppService :
    GalralinCountryDataAppService,
    ICountryLookupAppService
{
    /// <summary>
    /// Repositories for all four levels; each child method reads its parent's repository first,
    /// then its own.
    /// </summary>
    private ICountryRepository _countryRepository;
    private ISubdivisionRepository _subdivisionRepository;
    private IDistrictRepository _districtRepository;
    private ISubdistrictRepository _subdistrictRepository;
    public CountryLookupAppService(ICountryRepository countryRepository, ISubdivisionRepository subdivisionRepository, IDistrictRepository districtRepository, ISubdistrictRepository subdistrictRepository)
    {
        _countryRepository = countryRepository;
        _subdivisionRepository = subdivisionRepository;
        _districtRepository = districtRepository;
        _subdistrictRepository = subdistrictRepository;
    }
    /// <summary>
    /// Count and list share the same FilterText, so TotalCount covers all matching countries while
    /// Items holds only the page picked by Sorting, MaxResultCount and SkipCount.
    /// </summary>
    public virtual async Task<PagedResultDto<CountryInfo>> GetCountriesAsync(GetItemsInput input)
    {
        // ConfigureAwait(false) on every await lets continuations run without the captured
        // synchronization context.
        var totalCount = await _countryRepository.GetCountAsync(input.FilterText).ConfigureAwait(false);
        var items = await _countryRepository.GetListAsync(
            input.FilterText, sorting: input.Sorting, maxResultCount: input.MaxResultCount, skipCount: input.SkipCount).ConfigureAwait(false);
        return new PagedResultDto<CountryInfo>()
        {
            TotalCount = totalCount,
            Items = MapToDtos<Country, CountryInfo>(items)
        };
    }
    public virtual async Task<PagedResultDto<SubdivisionInfo>> GetSubdivisionsAsync(string country, GetItemsInput input)
    {
        // The parent lookup must come first because its Id filters both child queries; count and
        // page share FilterText and countryId so the total matches the listed set.
        var countryEntity = await _countryRepository.GetAsync(country).ConfigureAwait(false);
        var totalCount = await _subdivisionRepository.GetCountAsync(input.FilterText, countryId: countryEntity.Id).ConfigureAwait(false);
        var items = await _subdivisionRepository.GetListAsync(input.FilterText,
            countryId: countryEntity.Id, sorting: input.Sorting, maxResultCount: input.MaxResultCount, skipCount: input.SkipCount).ConfigureAwait(false);
        return new PagedResultDto<SubdivisionInfo>()
        {
            TotalCount = totalCount,
            Items = MapToDtos<Subdivision, SubdivisionInfo>(items)
        };
    }
    public virtual async Task<PagedResultDto<DistrictInfo>> GetDistrictsAsync(string subdivision, GetItemsInput input)
    {
        // Same pattern one level down: the subdivision string is resolved to an entity whose Id
        // scopes the district count and page.
        var subdivisionEntity = await _subdivisionRepository.GetAsync(subdivision).ConfigureAwait(false);
        var totalCount = await _districtRepository.GetCountAsync(input.FilterText,
            subdivisionId: subdivisionEntity.Id).ConfigureAwait(false);
        var items = await _districtRepository.GetListAsync(input.FilterText,
            subdivisionId: subdivisionEntity.Id, sorting: input.Sorting, maxResultCount: input.MaxResultCount, skipCount: input.SkipCount).ConfigureAwait(false);
        return new PagedResultDto<DistrictInfo>()
        {
            TotalCount = totalCount,
            Items = MapToDtos<District, DistrictInfo>(items)
        };
    }
    public virtual async Task<PagedResultDto<SubdistrictInfo>> GetSubdistrictsAsync(string district, GetItemsInput input)
    {
        // Last level: the district is resolved first and its Id limits subdistrict counting and
        // listing.
        var districtEntity = await _districtRepository.GetAsync(district).ConfigureAwait(false);
        var totalCount = await _subdistrictRepository.GetCountAsync(input.FilterText,
            districtId: districtEntity.Id).ConfigureAwait(false);
        var items = await _subdistrictRepository.GetListAsync(input.FilterText,
            districtId: districtEntity.Id, sorting: input.Sorting, maxResultCount: input.MaxResultCount, skipCount: input.SkipCount).ConfigureAwait(false);
        return new PagedResultDto<SubdistrictInfo>()
        {
            TotalCount = totalCount,
            Items = MapToDtos<Subdistrict, SubdistrictInfo>(items)
        };
    }
}
