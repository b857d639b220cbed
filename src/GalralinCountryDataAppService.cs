/*
 * A base for this module's application services, with a helper that maps a whole list through
 * ObjectMapper, plus the permission names for countries.
 */
using System.Collections.Generic;
using Ixtetor.Galralin.Application.Services;

namespace Ixtetor.Galralin.CountryData;

public abstract class GalralinCountryDataAppService : ApplicationService
{
    protected List<TDto> MapToDtos<TEntity, TDto>(List<TEntity> list)
    {
        return ObjectMapper.Map<List<TEntity>, List<TDto>>(list);
    }
}

public static class CountryDataPermissions
{
    public static class Countries
    {
        public const string Default = "GalralinCountryData.Countries";
        /// <summary>
        /// Builds on Default, giving "GalralinCountryData.Countries.Create". Edit and Delete follow
        /// the same pattern.
        /// </summary>
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }
}
