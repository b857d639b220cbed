/*
 * Serves subdistrict reads, parent-district lookups, writes and an Excel export behind the
 * subdistrict permission policy. Reads go to the subdistrict repository and are mapped to DTOs.
 * Create and update require a district id before handing the fields to the subdistrict manager.
 * The export needs a prior call to GetDownloadTokenAsync, which caches a random token for 30
 * seconds; the anonymous GetListAsExcelFileAsync works only while that token is still cached. The
 * district repository serves only the lookup of candidate parent districts.
 */
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.CountryData.Shared;
using Microsoft.AspNetCore.Authorization;
using System;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.Collections.Generic;
using Ixtetor.Galralin.Application.Services;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.Content;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.CountryData.Districts;
using Ixtetor.Galralin.Domain.Repositories;
using Microsoft.Extensions.Logging;
using MiniExcelLibs;
using Microsoft.Extensions.Caching.Distributed;
using Ixtetor.Galralin.ObjectMapping;

namespace Ixtetor.Galralin.CountryData.Subdistricts;

/// <summary>
/// The Create, Edit and Delete actions each require an extra policy on top of this one, and the
/// export bypasses it with AllowAnonymous.
/// </summary>
[Authorize("GalralinCountryData.Subdistricts")]
public abstract class SubdistrictsAppServiceBase : ApplicationService
{
    /// <summary>
    /// Export tokens, keyed by the token string and holding that same string as the item's Token.
    /// </summary>
    protected IDistributedCache<SubdistrictExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
    protected ISubdistrictRepository _subdistrictRepository;
    protected SubdistrictManager _subdistrictManager;
    protected IRepository<District, Guid> _districtRepository;

    public SubdistrictsAppServiceBase(ISubdistrictRepository subdistrictRepository, SubdistrictManager subdistrictManager, IDistributedCache<SubdistrictExcelDownloadTokenCacheItem, string> excelDownloadTokenCache, IRepository<District, Guid> districtRepository)
    {
        _excelDownloadTokenCache = excelDownloadTokenCache;
        _subdistrictRepository = subdistrictRepository;
        _subdistrictManager = subdistrictManager;
        _districtRepository = districtRepository;
    }

    /// <summary>
    /// Count and page come from two repository calls with identical filters, so TotalCount can
    /// exceed the number of returned items; only the list call receives sorting and paging.
    /// </summary>
    public virtual async Task<PagedResultDto<SubdistrictWithNavigationPropertiesDto>> GetListAsync(GetSubdistrictsInput input)
    {
        var totalCount = await _subdistrictRepository.GetCountAsync(input.FilterText, input.NumericCodeMin, input.NumericCodeMax, input.Code, input.Name, input.DistrictId);
        var items = await _subdistrictRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.NumericCodeMin, input.NumericCodeMax, input.Code, input.Name, input.DistrictId, input.Sorting, input.MaxResultCount, input.SkipCount);
        return new PagedResultDto<SubdistrictWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<SubdistrictWithNavigationProperties>, List<SubdistrictWithNavigationPropertiesDto>>(items)
        };
    }

    public virtual async Task<SubdistrictWithNavigationPropertiesDto> GetWithNavigationPropertiesAsync(Guid id)
        => ObjectMapper.Map<SubdistrictWithNavigationProperties, SubdistrictWithNavigationPropertiesDto>(await _subdistrictRepository.GetWithNavigationPropertiesAsync(id));

    public virtual async Task<SubdistrictDto> GetAsync(Guid id)
        => ObjectMapper.Map<Subdistrict, SubdistrictDto>(await _subdistrictRepository.GetAsync(id));

    /// <summary>
    /// A null, empty or whitespace filter applies no condition; otherwise districts with a null
    /// name are skipped and the rest must contain the filter text.
    /// </summary>
    public virtual async Task<PagedResultDto<LookupDto<Guid>>> GetDistrictLookupAsync(LookupRequestDto input)
    {
        var query = (await _districtRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter),
                x => x.Name != null &&
                     x.Name.Contains(input.Filter));

        var lookupData = await query.PageBy(input.SkipCount, input.MaxResultCount).ToDynamicListAsync<District>();
        // Runs on the filtered but unpaged query, so TotalCount reports every matching district,
        // not the page length.
        var totalCount = query.Count();
        return new PagedResultDto<LookupDto<Guid>>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<District>, List<LookupDto<Guid>>>(lookupData)
        };
    }

    [Authorize("GalralinCountryData.Subdistricts.Delete")]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _subdistrictRepository.DeleteAsync(id);
    }

    [Authorize("GalralinCountryData.Subdistricts.Create")]
    public virtual async Task<SubdistrictDto> CreateAsync(SubdistrictCreateDto input)
    {
        // An unset DistrictId is Guid.Empty; it is turned into a localized warning-level error
        // before the manager is reached.
        if (input.DistrictId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["District"]], null, null, null, LogLevel.Warning);
        }
        var subdistrict = await _subdistrictManager.CreateAsync(
            input.DistrictId, input.NumericCode, input.Code, input.Name
        );

        return ObjectMapper.Map<Subdistrict, SubdistrictDto>(subdistrict);
    }

    [Authorize("GalralinCountryData.Subdistricts.Edit")]
    public virtual async Task<SubdistrictDto> UpdateAsync(Guid id, SubdistrictUpdateDto input)
    {
        if (input.DistrictId == default)
        {
            throw new UserFriendlyException(L["The {0} field is required.", L["District"]], null, null, null, LogLevel.Warning);
        }
        // The concurrency stamp sent by the client travels to the manager along with the edited
        // fields.
        var subdistrict = await _subdistrictManager.UpdateAsync(
            id,
            input.DistrictId, input.NumericCode, input.Code, input.Name, input.ConcurrencyStamp
        );

        return ObjectMapper.Map<Subdistrict, SubdistrictDto>(subdistrict);
    }

    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(SubdistrictExcelDownloadDto input)
    {
        // Null means the token was never issued or has expired; a stored Token differing from the
        // supplied one is also refused. Nothing is removed on success, so the token stays usable
        // until it expires.
        var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken);
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new GalralinAuthorizationException("Invalid download token: " + input.DownloadToken);
        }
        // The export ignores the sorting, and it is not paged: take
        // int.MaxValue rows and skip 0.
        var items = await _subdistrictRepository.GetListWithNavigationPropertiesAsync(input.FilterText, input.NumericCodeMin, input.NumericCodeMax, input.Code, input.Name, input.DistrictId, null, int.MaxValue, 0);

        var memoryStream = new MemoryStream();
        // Columns follow the anonymous type's properties; when District is null the DistrictName
        // cell is null rather than raising an exception.
        await memoryStream.SaveAsAsync(items.Select(item => new
        {
            item.Subdistrict.NumericCode,
            item.Subdistrict.Code,
            item.Subdistrict.Name,
            DistrictName = item.District?.Name
        }));
        // Without rewinding, the returned stream would start at its end and yield no bytes.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "Subdistricts.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // Thirty-two hex digits with no hyphens, used both as cache key and as the stored value.
        var token = Guid.NewGuid().ToString("N");
        // Absolute expiry 30 seconds from now; reading the entry does not extend it.
        await _excelDownloadTokenCache.SetAsync(
            token,
            new SubdistrictExcelDownloadTokenCacheItem { Token = token },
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
