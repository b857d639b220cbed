/*
 * Concrete district application service; it adds no behaviour of its own and passes its four
 * injected dependencies straight to DistrictsAppServiceBase, whose members implement
 * IDistrictsAppService.
 */
using System;
using Ixtetor.Galralin.CountryData.Subdivisions;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.Caching;

namespace Ixtetor.Galralin.CountryData.Districts;

public class DistrictsAppService : DistrictsAppServiceBase, IDistrictsAppService
{
    public DistrictsAppService(IDistrictRepository districtRepository, DistrictManager districtManager, IDistributedCache<DistrictExcelDownloadTokenCacheItem, string> excelDownloadTokenCache, IRepository<Subdivision, Guid> subdivisionRepository) : base(districtRepository, districtManager, excelDownloadTokenCache, subdivisionRepository)
    {
    }
}
