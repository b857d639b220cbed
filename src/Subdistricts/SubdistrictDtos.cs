/*
 * Transfer shapes for subdistrict services. SubdistrictCreateDto holds the four writable fields,
 * the read type adds Id and the stamp, and the update type adds an optional stamp. The filter and
 * download types repeat the repository's list filters, with DistrictId as the parent.
 */
using System;
using Ixtetor.Galralin.Application.Dtos;
using Ixtetor.Galralin.CountryData.Districts;

namespace Ixtetor.Galralin.CountryData.Subdistricts;

public interface ISubdistrictsAppService
{
}

public class SubdistrictDto : SubdistrictCreateDto
{
    public Guid Id { get; set; }

    public string ConcurrencyStamp { get; set; } = null!;
}

/// <summary>
/// The district side may be null, matching the repository's navigation result when the district row
/// is absent.
/// </summary>
public class SubdistrictWithNavigationPropertiesDto
{
    public SubdistrictDto Subdistrict { get; set; } = null!;

    public DistrictDto? District { get; set; }
}

public class SubdistrictCreateDto
{
    public Guid DistrictId { get; set; }

    public int NumericCode { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;
}

public class SubdistrictUpdateDto : SubdistrictCreateDto
{
    /// <summary>
    /// Null cannot pass SubdistrictManager.UpdateAsync's check when a stamp is stored.
    /// </summary>
    public string? ConcurrencyStamp { get; set; }
}

public class GetSubdistrictsInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }

    public int? NumericCodeMin { get; set; }

    public int? NumericCodeMax { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }

    public Guid? DistrictId { get; set; }
}

public class SubdistrictExcelDownloadDto
{
    public string DownloadToken { get; set; } = null!;

    public string? FilterText { get; set; }

    public int? NumericCodeMin { get; set; }

    public int? NumericCodeMax { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }

    public Guid? DistrictId { get; set; }
}
