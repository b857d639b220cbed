/*
 * Concrete country application service that adds nothing of its own and passes its repository,
 * manager and download-token cache straight to the shared base.
 */
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.CountryData.Shared;
using Ixtetor.Galralin.Caching;

namespace Ixtetor.Galralin.CountryData.Countries;

public class CountriesAppService : CountriesAppServiceBase, ICountriesAppService
{
    public CountriesAppService(ICountryRepository countryRepository, CountryManager countryManager, IDistributedCache<CountryExcelDownloadTokenCacheItem, string> excelDownloadTokenCache) : base(countryRepository, countryManager, excelDownloadTokenCache)
    {
    }
}
