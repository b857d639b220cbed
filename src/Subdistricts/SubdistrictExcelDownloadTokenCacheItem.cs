/*
 * Cache entry holding one Token string, split into an abstract base and a serializable subclass
 * that adds nothing.
 */
using System;

namespace Ixtetor.Galralin.CountryData.Subdistricts;

public abstract class SubdistrictExcelDownloadTokenCacheItemBase
{
    public string Token { get; set; } = null!;
}

[Serializable]
public class SubdistrictExcelDownloadTokenCacheItem : SubdistrictExcelDownloadTokenCacheItemBase
{
}
