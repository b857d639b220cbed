/*
 * EF Core context for countries, subdivisions, districts and subdistricts, with a routine that
 * writes sample countries and their subdivisions.
 */
using System;
using System.Linq;
using Ixtetor.Galralin.CountryData.Countries;
using Ixtetor.Galralin.CountryData.Districts;
using Ixtetor.Galralin.CountryData.Subdistricts;
using Ixtetor.Galralin.CountryData.Subdivisions;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.CountryData;

public class CountryDataDbContext : DbContext
{
    public CountryDataDbContext(DbContextOptions<CountryDataDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on every access rather than holding a field.
    /// </summary>
    public DbSet<Country> Countries => Set<Country>();

    public DbSet<Subdivision> Subdivisions => Set<Subdivision>();

    public DbSet<District> Districts => Set<District>();

    public DbSet<Subdistrict> Subdistricts => Set<Subdistrict>();

    /// <summary>
    /// Seed data for a new database: a few countries with some of their subdivisions, which no
    /// service creates.
    /// </summary>
    public void Seed()
    {
        // AddCountry only stages rows in the change tracker. The single SaveChanges below writes
        // all seven countries and their subdivisions together. No districts or subdistricts are
        // added.
        AddCountry(840, "USA", "United States", "US", "US", "USD", "1", ("US-CA", "California"), ("US-NY", "New York"), ("US-TX", "Texas"));
        AddCountry(276, "DEU", "Germany", "DE", "GM", "EUR", "49", ("DE-BY", "Bavaria"), ("DE-BE", "Berlin"), ("DE-HH", "Hamburg"));
        AddCountry(250, "FRA", "France", "FR", "FR", "EUR", "33", ("FR-IDF", "Île-de-France"), ("FR-ARA", "Auvergne-Rhône-Alpes"));
        AddCountry(246, "FIN", "Finland", "FI", "FI", "EUR", "358", ("FI-18", "Uusimaa"), ("FI-11", "Pirkanmaa"));
        AddCountry(352, "ISL", "Iceland", "IS", "IC", "ISK", "354", ("IS-1", "Capital Region"), ("IS-2", "Southern Peninsula"));
        AddCountry(616, "POL", "Poland", "PL", "PL", "PLN", "48", ("PL-14", "Masovian"), ("PL-12", "Lesser Poland"));
        AddCountry(392, "JPN", "Japan", "JP", "JA", "JPY", "81", ("JP-13", "Tokyo"), ("JP-27", "Osaka"));
        SaveChanges();
    }

    /// <summary>
    /// Ids are made here on the client, so each subdivision can take its country's Id as CountryId
    /// before anything is saved. The country gets a fresh stamp in the same "N" format
    /// CountryManager uses.
    /// </summary>
    private void AddCountry(int numericCode, string code, string name, string iso2Code, string fipsCode, string currencyCode, string phoneCode, params (string Code, string Name)[] subdivisions)
    {
        var country = new Country
        {
            Id = Guid.NewGuid(), NumericCode = numericCode, Code = code, Name = name, Iso2Code = iso2Code,
            FipsCode = fipsCode, CurrencyCode = currencyCode, PhoneCode = phoneCode, ConcurrencyStamp = Guid.NewGuid().ToString("N")
        };
        Countries.Add(country);
        Subdivisions.AddRange(subdivisions.Select(s => new Subdivision { Id = Guid.NewGuid(), CountryId = country.Id, Code = s.Code, Name = s.Name }));
    }
}
