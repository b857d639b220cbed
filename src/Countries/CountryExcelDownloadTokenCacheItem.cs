/*
 * Concrete, serializable cache entry type for Excel download tokens.
 */
using System;

namespace Ixtetor.Galralin.CountryData.Countries;

[Serializable]
public class CountryExcelDownloadTokenCacheItem : CountryExcelDownloadTokenCacheItemBase
{

}
