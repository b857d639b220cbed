// Stand-in for the maker's Galralin framework (not served by any registry): the object mapper,
// handed on to Mapster.
using Mapster;

namespace Ixtetor.Galralin.ObjectMapping;

public interface IObjectMapper
{
    TDestination Map<TSource, TDestination>(TSource source);
}

public class MapsterObjectMapper : IObjectMapper
{
    private readonly TypeAdapterConfig _config;

    public MapsterObjectMapper(TypeAdapterConfig config)
    {
        _config = config;
    }

    public TDestination Map<TSource, TDestination>(TSource source)
    {
        return source.Adapt<TSource, TDestination>(_config);
    }
}
