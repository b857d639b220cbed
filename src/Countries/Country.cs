/*
 * Stores and queries countries and applies create and update rules to them. Country is the row.
 * ICountryRepository adds code lookup, counting and listing to the generic repository.
 * EfCoreCountryRepository answers both the count and the list through one ApplyFilter, so a page
 * and its total come from the same filtered rows. CountryManager builds new rows with a fresh Guid
 * id and concurrency stamp, and on update checks the caller's stamp against the stored one before
 * overwriting every field and issuing a new stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.CountryData.Countries;

public class Country
{
    public Guid Id { get; set; }

    public int NumericCode { get; set; }

    /// <summary>
    /// Looked up by exact match in GetAsync(string). Nothing here makes it unique, so with
    /// duplicates the first row the query returns is used.
    /// </summary>
    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string? Iso2Code { get; set; }

    public string? FipsCode { get; set; }

    public string? CurrencyCode { get; set; }

    public string? PhoneCode { get; set; }

    /// <summary>
    /// A 32-character hex Guid in "N" format. CountryManager issues a new one on create and on each
    /// accepted update.
    /// </summary>
    public string ConcurrencyStamp { get; set; } = null!;
}

public interface ICountryRepository : IRepository<Country, Guid>
{
    Task<Country> GetAsync(string code);

    Task<long> GetCountAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, string? iso2Code = null, string? fipsCode = null, string? currencyCode = null, string? phoneCode = null);

    Task<List<Country>> GetListAsync(string? filterText = null, int? numericCodeMin = null, int? numericCodeMax = null, string? code = null, string? name = null, string? iso2Code = null, string? fipsCode = null, string? currencyCode = null, string? phoneCode = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0);
}

public class EfCoreCountryRepository : EfCoreRepository<Country, Guid>, ICountryRepository
{
    public EfCoreCountryRepository(CountryDataDbContext dbContext) : base(dbContext)
    {
    }

    /// <summary>
    /// A missing code becomes an EntityNotFoundException naming Country and the code, rather than a
    /// null result.
    /// </summary>
    public async Task<Country> GetAsync(string code)
    {
        return await DbContext.Set<Country>().FirstOrDefaultAsync(e => e.Code == code) ?? throw new EntityNotFoundException(typeof(Country), code);
    }

    public async Task<long> GetCountAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, string? iso2Code, string? fipsCode, string? currencyCode, string? phoneCode)
    {
        return await ApplyFilter(DbContext.Set<Country>(), filterText, numericCodeMin, numericCodeMax, code, name, iso2Code, fipsCode, currencyCode, phoneCode).LongCountAsync();
    }

    /// <summary>
    /// The sorting text goes to System.Linq.Dynamic.Core's OrderBy, so it names a property and an
    /// optional direction, such as "Code desc". Blank or null falls back to Name, and paging is
    /// applied to the sorted rows.
    /// </summary>
    public async Task<List<Country>> GetListAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, string? iso2Code, string? fipsCode, string? currencyCode, string? phoneCode, string? sorting, int maxResultCount, int skipCount)
    {
        return await ApplyFilter(DbContext.Set<Country>(), filterText, numericCodeMin, numericCodeMax, code, name, iso2Code, fipsCode, currencyCode, phoneCode)
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(Country.Name) : sorting)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync();
    }

    /// <summary>
    /// Each WhereIf adds its condition only when its test is true, so null or whitespace text and
    /// null bounds impose nothing, and every condition that is added must hold. filterText matches
    /// a row if any of the six text columns contains it, and both bounds are inclusive. With
    /// numericCodeMin 200 and numericCodeMax 300, the seeded Germany (276), France (250) and
    /// Finland (246) pass and the United States (840) does not.
    /// </summary>
    protected virtual IQueryable<Country> ApplyFilter(IQueryable<Country> query, string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, string? iso2Code, string? fipsCode, string? currencyCode, string? phoneCode)
    {
        return query
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Code.Contains(filterText!) || e.Name.Contains(filterText!) || e.Iso2Code!.Contains(filterText!) || e.FipsCode!.Contains(filterText!) || e.CurrencyCode!.Contains(filterText!) || e.PhoneCode!.Contains(filterText!))
            .WhereIf(numericCodeMin.HasValue, e => e.NumericCode >= numericCodeMin!.Value)
            .WhereIf(numericCodeMax.HasValue, e => e.NumericCode <= numericCodeMax!.Value)
            .WhereIf(!string.IsNullOrWhiteSpace(code), e => e.Code.Contains(code!))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name.Contains(name!))
            .WhereIf(!string.IsNullOrWhiteSpace(iso2Code), e => e.Iso2Code!.Contains(iso2Code!))
            .WhereIf(!string.IsNullOrWhiteSpace(fipsCode), e => e.FipsCode!.Contains(fipsCode!))
            .WhereIf(!string.IsNullOrWhiteSpace(currencyCode), e => e.CurrencyCode!.Contains(currencyCode!))
            .WhereIf(!string.IsNullOrWhiteSpace(phoneCode), e => e.PhoneCode!.Contains(phoneCode!));
    }
}

public class CountryManager
{
    protected ICountryRepository _countryRepository;

    public CountryManager(ICountryRepository countryRepository)
    {
        _countryRepository = countryRepository;
    }

    public virtual async Task<Country> CreateAsync(int numericCode, string code, string name, string? iso2Code, string? fipsCode, string? currencyCode, string? phoneCode)
    {
        var country = new Country
        {
            Id = Guid.NewGuid(), NumericCode = numericCode, Code = code, Name = name, Iso2Code = iso2Code,
            FipsCode = fipsCode, CurrencyCode = currencyCode, PhoneCode = phoneCode, ConcurrencyStamp = Guid.NewGuid().ToString("N")
        };
        return await _countryRepository.InsertAsync(country);
    }

    /// <summary>
    /// Refuses a ConcurrencyStamp that differs from the stored one, leaving the row unchanged.
    /// </summary>
    public virtual async Task<Country> UpdateAsync(Guid id, int numericCode, string code, string name, string? iso2Code, string? fipsCode, string? currencyCode, string? phoneCode, string? concurrencyStamp)
    {
        var country = await _countryRepository.GetAsync(id);
        // Plain string comparison, so a null stamp from the caller fails against any non-null
        // stored stamp.
        if (country.ConcurrencyStamp != concurrencyStamp)
        {
            throw new DbUpdateConcurrencyException("The country has been changed since it was read.");
        }

        // Every field is overwritten, so passing null for a nullable code clears it.
        country.NumericCode = numericCode;
        country.Code = code;
        country.Name = name;
        country.Iso2Code = iso2Code;
        country.FipsCode = fipsCode;
        country.CurrencyCode = currencyCode;
        country.PhoneCode = phoneCode;
        // A new stamp makes any other caller still holding the old one fail its next update.
        country.ConcurrencyStamp = Guid.NewGuid().ToString("N");
        return await _countryRepository.UpdateAsync(country);
    }
}
