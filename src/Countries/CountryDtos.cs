/*
 * Transfer shapes for country services. CountryCreateDto holds the writable fields, and the read,
 * update and sheet types inherit them. The read type adds Id and the stamp, and the update type
 * adds an optional stamp. GetCountriesInput and CountryExcelDownloadDto carry the same filters as
 * the repository's list call: the first with paging and sorting, the second with a download token.
 */
using System;
using Ixtetor.Galralin.Application.Dtos;

namespace Ixtetor.Galralin.CountryData.Countries;

public interface ICountriesAppService
{
}

public class CountryDto : CountryCreateDto
{
    public Guid Id { get; set; }

    public string ConcurrencyStamp { get; set; } = null!;
}

public class CountryCreateDto
{
    public int NumericCode { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string? Iso2Code { get; set; }

    public string? FipsCode { get; set; }

    public string? CurrencyCode { get; set; }

    public string? PhoneCode { get; set; }
}

public class CountryUpdateDto : CountryCreateDto
{
    /// <summary>
    /// Nullable like CountryManager.UpdateAsync's stamp parameter, where null never matches a
    /// non-null stored stamp.
    /// </summary>
    public string? ConcurrencyStamp { get; set; }
}

public class GetCountriesInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }

    public int? NumericCodeMin { get; set; }

    public int? NumericCodeMax { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }

    public string? Iso2Code { get; set; }

    public string? FipsCode { get; set; }

    public string? CurrencyCode { get; set; }

    public string? PhoneCode { get; set; }
}

public class CountryExcelDownloadDto
{
    public string DownloadToken { get; set; } = null!;

    public string? FilterText { get; set; }

    public int? NumericCodeMin { get; set; }

    public int? NumericCodeMax { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }

    public string? Iso2Code { get; set; }

    public string? FipsCode { get; set; }

    public string? CurrencyCode { get; set; }

    public string? PhoneCode { get; set; }
}

/// <summary>
/// The sheet's columns: the values that a country is created with.
/// </summary>
public class CountryExcelDto : CountryCreateDto
{
}
