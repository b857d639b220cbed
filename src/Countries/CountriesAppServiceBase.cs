/*
 * Serves country records through paged listing, single fetch, create, update, delete and an Excel
 * export. Reads go straight to the repository, create and update go through the country manager,
 * and results are mapped to DTOs. The export is a two-step handshake: GetDownloadTokenAsync caches
 * a short-lived token, and the anonymous GetListAsExcelFileAsync proceeds only while the cache
 * still holds it.
 */
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.CountryData.Shared;
using Ixtetor.Galralin.Application.Services;
using MiniExcelLibs;
using Ixtetor.Galralin.Application.Dtos;
using System.Linq.Dynamic.Core;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.Authorization;
using Ixtetor.Galralin.Content;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.CountryData.Countries;

/// <summary>
/// Every method needs the Default countries permission unless it carries its own attribute; delete,
/// create and edit add a narrower one, and the export lifts it with AllowAnonymous.
/// </summary>
[Authorize(CountryDataPermissions.Countries.Default)]
public abstract class CountriesAppServiceBase : ApplicationService
{
    /// <summary>
    /// Written by GetDownloadTokenAsync under the token's own value as key, read back by
    /// GetListAsExcelFileAsync.
    /// </summary>
    protected IDistributedCache<CountryExcelDownloadTokenCacheItem, string> _excelDownloadTokenCache;
    protected ICountryRepository _countryRepository;
    protected CountryManager _countryManager;

    public CountriesAppServiceBase(ICountryRepository countryRepository, CountryManager countryManager, IDistributedCache<CountryExcelDownloadTokenCacheItem, string> excelDownloadTokenCache)
    {
        _excelDownloadTokenCache = excelDownloadTokenCache;
        _countryRepository = countryRepository;
        _countryManager = countryManager;

    }

    /// <summary>
    /// Both queries get identical filters; only the list takes Sorting, MaxResultCount and
    /// SkipCount, so TotalCount counts every match while Items holds one page.
    /// </summary>
    public virtual async Task<PagedResultDto<CountryDto>> GetListAsync(GetCountriesInput input)
    {
        var totalCount = await _countryRepository.GetCountAsync(input.FilterText, input.NumericCodeMin, input.NumericCodeMax, input.Code, input.Name, input.Iso2Code, input.FipsCode, input.CurrencyCode, input.PhoneCode);
        var items = await _countryRepository.GetListAsync(input.FilterText, input.NumericCodeMin, input.NumericCodeMax, input.Code, input.Name, input.Iso2Code, input.FipsCode, input.CurrencyCode, input.PhoneCode, input.Sorting, input.MaxResultCount, input.SkipCount);

        return new PagedResultDto<CountryDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<Country>, List<CountryDto>>(items)
        };
    }

    public virtual async Task<CountryDto> GetAsync(Guid id)
    {
        return ObjectMapper.Map<Country, CountryDto>(await _countryRepository.GetAsync(id));
    }

    [Authorize(CountryDataPermissions.Countries.Delete)]
    public virtual async Task DeleteAsync(Guid id)
    {
        await _countryRepository.DeleteAsync(id);
    }

    [Authorize(CountryDataPermissions.Countries.Create)]
    public virtual async Task<CountryDto> CreateAsync(CountryCreateDto input)
    {

        var country = await _countryManager.CreateAsync(
            input.NumericCode, input.Code, input.Name, input.Iso2Code, input.FipsCode, input.CurrencyCode, input.PhoneCode            );

        return ObjectMapper.Map<Country, CountryDto>(country);
    }

    [Authorize(CountryDataPermissions.Countries.Edit)]
    public virtual async Task<CountryDto> UpdateAsync(Guid id, CountryUpdateDto input)
    {

        // The client's ConcurrencyStamp is handed to the manager along with the new values.
        var country = await _countryManager.UpdateAsync(
            id,
            input.NumericCode, input.Code, input.Name, input.Iso2Code, input.FipsCode, input.CurrencyCode, input.PhoneCode, input.ConcurrencyStamp            );

        return ObjectMapper.Map<Country, CountryDto>(country);
    }

    /// <summary>
    /// The cached token check below stands in for the class-level permission, so the file can be
    /// fetched without an authenticated call.
    /// </summary>
    [AllowAnonymous]
    public virtual async Task<IRemoteStreamContent> GetListAsExcelFileAsync(CountryExcelDownloadDto input)
    {
        var downloadToken = await _excelDownloadTokenCache.GetAsync(input.DownloadToken);
        // A missing or expired entry, or one whose stored Token differs from the requested key,
        // ends in an authorization exception.
        if (downloadToken == null || input.DownloadToken != downloadToken.Token)
        {
            throw new GalralinAuthorizationException($"Invalid download token: {input.DownloadToken}");
        }

        // Same filters as GetListAsync but no sorting or paging arguments are passed.
        var items = await _countryRepository.GetListAsync(input.FilterText, input.NumericCodeMin, input.NumericCodeMax, input.Code, input.Name, input.Iso2Code, input.FipsCode, input.CurrencyCode, input.PhoneCode);
        var memoryStream = new MemoryStream();
        await memoryStream.SaveAsAsync(ObjectMapper.Map<List<Country>, List<CountryExcelDto>>(items));
        // Writing leaves the position at the end of the workbook; without rewinding, reading the
        // returned content would yield nothing.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return new RemoteStreamContent(memoryStream, "Countries.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    public virtual async Task<DownloadTokenResultDto> GetDownloadTokenAsync()
    {
        // The N format gives 32 hex digits with no hyphens, used as both cache key and stored
        // value.
        var token = Guid.NewGuid().ToString("N");

        // A token issued at 10:00:00 is gone from the cache at 10:00:30, after which the export
        // rejects it.
        await _excelDownloadTokenCache.SetAsync(
            token,
            new CountryExcelDownloadTokenCacheItem { Token = token },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30)
            });

        return new DownloadTokenResultDto
        {
            Token = token
        };
    }
}
