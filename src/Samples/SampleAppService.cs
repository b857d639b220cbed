/*
 * Returns a fixed SampleDto whose Value is 42, once with no authorization requirement and once
 * behind a bare Authorize attribute.
 */
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;

namespace Ixtetor.Galralin.CountryData.Samples;

public class SampleAppService : GalralinCountryDataAppService, ISampleAppService
{
    public Task<SampleDto> GetAsync()
    {
        return Task.FromResult(
            new SampleDto
            {
                Value = 42
            }
        );
    }

    /// <summary>
    /// No named policy is given, so only the default authorization policy applies here.
    /// </summary>
    [Authorize]
    public Task<SampleDto> GetAuthorizedAsync()
    {
        return Task.FromResult(
            new SampleDto
            {
                Value = 42
            }
        );
    }
}
