// Stand-in for the maker's Galralin framework (not served by any registry): the application
// service base and the DTO bases that the project's services are written against.
using System.Collections.Generic;
using Ixtetor.Galralin.ObjectMapping;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;

namespace Ixtetor.Galralin.Application.Services
{
    /// <summary>
    /// Base of every application service. Its concrete subclasses are the HTTP controllers; the
    /// route, verb and binding convention lives in ApplicationServiceConvention.
    /// </summary>
    [Controller]
    public abstract class ApplicationService
    {
        [FromServices]
        public IObjectMapper ObjectMapper { get; set; } = null!;

        [FromServices]
        public IStringLocalizer<ApplicationService> L { get; set; } = null!;
    }
}

namespace Ixtetor.Galralin.Application.Dtos
{
    public class PagedResultDto<T>
    {
        public long TotalCount { get; set; }

        public IReadOnlyList<T> Items { get; set; } = new List<T>();
    }

    public class PagedResultRequestDto
    {
        public int SkipCount { get; set; }

        public int MaxResultCount { get; set; } = 10;
    }

    public class PagedAndSortedResultRequestDto : PagedResultRequestDto
    {
        public string? Sorting { get; set; }
    }
}
