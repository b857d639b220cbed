/*
 * Small shared shapes: an id and display name pair for lookups, a paged lookup request with a
 * filter, and a download token result.
 */
using Ixtetor.Galralin.Application.Dtos;

namespace Ixtetor.Galralin.CountryData.Shared;

public class LookupDto<TKey>
{
    public TKey Id { get; set; } = default!;

    public string DisplayName { get; set; } = null!;
}

public class LookupRequestDto : PagedResultRequestDto
{
    public string? Filter { get; set; }
}

public class DownloadTokenResultDto
{
    public string Token { get; set; } = null!;
}
