/*
 * Concrete subdistrict application service; it adds nothing to SubdistrictsAppServiceBase and
 * passes its four injected dependencies, including the district repository used for parent
 * lookups, straight to the base constructor.
 */
using System;
using Ixtetor.Galralin.CountryData.Districts;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.Caching;

namespace Ixtetor.Galralin.CountryData.Subdistricts;

public class SubdistrictsAppService : SubdistrictsAppServiceBase, ISubdistrictsAppService
{
    public SubdistrictsAppService(ISubdistrictRepository subdistrictRepository, SubdistrictManager subdistrictManager, IDistributedCache<SubdistrictExcelDownloadTokenCacheItem, string> excelDownloadTokenCache, IRepository<District, Guid> districtRepository) : base(subdistrictRepository, subdistrictManager, excelDownloadTokenCache, districtRepository)
    {
    }
}
