/*
 * Base cache entry whose Token holds the issued download token.
 */
using System.ComponentModel.DataAnnotations;

namespace Ixtetor.Galralin.CountryData.Countries;

public abstract class CountryExcelDownloadTokenCacheItemBase
{
    public string Token { get; set; } = null!;
}
