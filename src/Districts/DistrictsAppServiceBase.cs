/*
 * Serves district reads, parent lookups, writes and an Excel export behind the district permission
 * policy. Reads go to the district repository and are mapped to DTOs. Create and update first
 * require a subdivision id, then hand the fields to the district manager. The export takes two
 * calls. GetDownloadTokenAsync stores a random token in the distributed cache for 30 seconds, and
 * the anonymous GetListAsExcelFileAsync serves the file only while that token is still cached. The
 * subdivision repository is used only to list candidate parent subdivisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.CountryData.Shared;
using Microsoft.AspNetCore.Authorization;
using System.Linq.Dynamic.Core;
using Ixtetor.Galralin.Application.Services;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.ObjectMapping;
using MiniExcelLibs;
using Ixtetor.Galralin.CountryData.Subdivisions;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Authorization;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Distributed;
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.CountryData.Districts;
/// <summary>
/// Value stored under each export token; the same string is the cache key and the Token property,
/// and the export checks that they agree.
/// </summary>
public abstract class DistrictExcelDownloadTokenCacheItemBase
{
    public string Token { get; set; } = default!;

}
/// <summary>
/// Concrete item type used as the generic argument of the token cache, marked serializable for
/// storage in the distributed cache.
/// </summary>
[Serializable]
public class DistrictExcelDownloadTokenCacheItem : DistrictExcelDownloadTokenCacheItemBase
{
}
/// <summary>
/// Every action needs this policy; Create, Edit and Delete each add their own policy on top, and
/// the Excel export opts out with AllowAnonymous.
/// </summary>
[Authorize("GalralinCountryData.Districts")]
public abstract class DistrictsAppServiceBase : ApplicationService
{
    /// <summary>
    /// Short-lived export tokens, keyed by the token string itself.
    /// </summary>
    protected IDistributedCache<DistrictExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
    protected IDistrictRepository _districtRepository;
    protected DistrictManager _districtManager;
    protected IRepository<Subdivision, Guid> _subdivisionRepository;

    public DistrictsAppServiceBase(IDistrictRepository districtRepository, DistrictManager districtManager, IDistributedCache<DistrictExcelDownloadTokenCacheItem, string> excelDownloadTokenCache, IRepository<Subdivision, Guid> subdivisionRepository)
    {
        _excelDownloadTokenCache = excelDownloadTokenCache;
        _districtRepository = districtRepository;
        _districtManager = districtManager;
        _subdivisionRepository = subdivisionRepository;
    }

    /// <summary>
    /// TotalCount comes from a separate count call with the same filters, so it reports all matches
    /// rather than the size of this page; sorting and paging go only to the list call.
    /// </summary>
    public virtual async Task<PagedResultDto<DistrictWithNavigationPropertiesDto>> GetListAsync(GetDistrictsInput input)
    {
        var totalCount = await _districtRepository.GetCountAsync(input.FilterText, input.NumericCodeMin, input.NumericCodeMax, input.Code, input.Name, input.SubdivisionId);
        var items = await _districtRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.NumericCodeMin, input.NumericCodeMax, input.Code, input.Name, input.SubdivisionId, input.Sorting, input.MaxResultCount, input.SkipCount);
        return new PagedResultDto<DistrictWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<DistrictWithNavigationProperties>, List<DistrictWithNavigationPropertiesDto>>(items)
        };
    }

    public virtual async Task<DistrictWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
        => ObjectMapper.Map<DistrictWithNavigationProperties, DistrictWithNavigationPropertiesDto>(await _districtRepository.GetWithNavigationPropertiesAsync(id));

    public virtual async Task<DistrictDto> GetAsync(Guid id)
        => ObjectMapper.Map<District, DistrictDto>(await _districtRepository.GetAsync(id));

    /// <summary>
    /// A null, empty or whitespace filter leaves every subdivision eligible; otherwise subdivisions
    /// with a null name are excluded and the rest must contain the filter text.
    /// </summary>
    public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetSubdivisionLookupAsync(LookupRequestDto input)
    {
        var query = (await _subdivisionRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                subdivision => subdivision.Name != null &&
                    subdivision.Name.Contains(input.Filter));

        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<Subdivision>();
        // Counted on the filtered query rather than the paged one, so TotalCount covers every
        // match and not just the returned items.
        var totalCount = query.Count();
        return new PagedResultDto<LookupDto<Guid>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Subdivision>, List<LookupDto<Guid>>>(lookupData)
        };
    }

    [Authorize("GalralinCountryData.Districts.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _districtRepository.DeleteAsync(id);
    }

    [Authorize("GalralinCountryData.Districts.Create")]
    public virtual async Task<DistrictDto> CreateAsync(DistrictCreateDto input)
    {
        // A missing subdivision arrives as Guid.Empty and is rejected with a localized,
        // warning-level error before the manager is called.
        if (input.SubdivisionId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Subdivision"]], null, null, null, LogLevel.Warning);
        }
        var district = await _districtManager.CreateAsync(
            input.SubdivisionId, input.NumericCode, input.Code, input.Name
        );

        return ObjectMapper.Map<District, DistrictDto>(district);
    }

    [Authorize("GalralinCountryData.Districts.Edit")]
    public virtual async Task<DistrictDto> UpdateAsync(Guid id, DistrictUpdateDto input)
    {
        if (input.SubdivisionId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["Subdivision"]], null, null, null, LogLevel.Warning);
        }
        // The client's concurrency stamp is forwarded to the manager together with the new values.
        var district = await _districtManager.UpdateAsync(
            id,
            input.SubdivisionId, input.NumericCode, input.Code, input.Name, input.ConcurrencyStamp
        );

        return ObjectMapper.Map<District, DistrictDto>(district);
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(DistrictExcelDownloadDto input)
    {
        // A missing or expired entry comes back null, and the stored Token must also equal the
        // supplied one; either failure ends in an authorization error. The entry is not removed
        // here, so one token can serve several downloads until its 30 seconds run out.
        var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken);
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new GalralinAuthorizationException("Invalid download token: " + input.DownloadToken);
        }
        // The export ignores the sorting, and it is not paged: take
        // int.MaxValue rows and skip 0.
        var items = await _districtRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.NumericCodeMin, input.NumericCodeMax, input.Code, input.Name, input.SubdivisionId, null, int.MaxValue, 0);

        var memoryStream = new MemoryStream();
        // The anonymous type's four properties become the sheet's columns; a row whose Subdivision
        // is null gets a null SubdivisionName instead of throwing.
        await memoryStream.SaveAsAsync(items.Select(item => new
        {
            item.District.NumericCode,
            item.District.Code,
            item.District.Name,
            SubdivisionName = item.Subdivision?.Name
        }));
        // Writing leaves the position at the end; rewinding lets the caller read the workbook from
        // its first byte instead of getting nothing.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "Districts.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // Format "N" gives 32 hex digits with no hyphens; the value is both the cache key and the
        // stored Token.
        var token = Guid.NewGuid().ToString("N");
        // The expiry is absolute, so the export must be requested within 30 seconds of this call
        // no matter how often the entry is read.
        await _excelDownloadTokenCache.SetAsync(
            token,
            new DistrictExcelDownloadTokenCacheItem { Token = token },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
            }
        );

        return new DownloadTokenResultDto
        {
            Token = token
        };
    }

}
