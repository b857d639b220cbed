/*
 * Request and result shapes for lookups. GetItemsInput adds a free-text filter to paging and
 * sorting, and the four Info types each carry only the Id, Code and Name of a country,
 * subdivision, district or subdistrict.
 */
using System;
using Ixtetor.Galralin.Application.Dtos;

namespace Ixtetor.Galralin.CountryData.CountryLookup;

public interface ICountryLookupAppService
{
}

public class GetItemsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
}

public class CountryInfo
{
    public Guid Id { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public class SubdivisionInfo
{
    public Guid Id { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public class DistrictInfo
{
    public Guid Id { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public class SubdistrictInfo
{
    public Guid Id { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}
