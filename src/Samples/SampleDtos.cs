/*
 * Declares a service interface with no members and a DTO holding a single integer Value.
 */
namespace Ixtetor.Galralin.CountryData.Samples;

public interface ISampleAppService
{
}

public class SampleDto
{
    public int Value { get; set; }
}
