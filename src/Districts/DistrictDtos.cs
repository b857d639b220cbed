/*
 * Transfer shapes for district services, built on DistrictCreateDto's four writable fields. The
 * read type adds Id and the stamp, and the update type adds an optional stamp. The filter and
 * download types mirror the repository's list parameters, with SubdivisionId as the parent filter.
 */
using System;
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.CountryData.Subdivisions;

namespace Ixtetor.Galralin.CountryData.Districts;

public interface IDistrictsAppService
{
}

public class DistrictDto : DistrictCreateDto
{
    public Guid Id { get; set; }

    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// Pairs a district with its subdivision, which may be null, as the repository's navigation result
/// does.
/// </summary>
public class DistrictWithNavigationPropertiesDto
{
    public DistrictDto District { get; set; } = null!;

    public SubdivisionDto? Subdivision { get; set; }
}

public class DistrictCreateDto
{
    public Guid SubdivisionId { get; set; }

    public int NumericCode { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public class DistrictUpdateDto : DistrictCreateDto
{
    /// <summary>
    /// Null never matches a non-null stored stamp in DistrictManager.UpdateAsync.
    /// </summary>
    public string? ConcurrencyStamp { get; set; }
}

public class GetDistrictsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }

    public int? NumericCodeMin { get; set; }

    public int? NumericCodeMax { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }

    public Guid? SubdivisionId { get; set; }
}

public class DistrictExcelDownloadDto
{
    public string DownloadToken { get; set; } = null!;

    public string? FilterText { get; set; }

    public int? NumericCodeMin { get; set; }

    public int? NumericCodeMax { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }

    public Guid? SubdivisionId { get; set; }
}
