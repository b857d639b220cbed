/*
 * Starts the web host. It registers a SQLite-backed context from the "Default" connection string,
 * the four repositories and three managers per scope, an in-memory distributed cache and a
 * Mapster-based object mapper. On startup it creates the database schema and seeds it only if the
 * database did not exist, then adds authentication, authorization and controller routing.
 */
using System;
using Ixtetor.Galralin.AspNetCore;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.CountryData;
using Ixtetor.Galralin.CountryData.Countries;
using Ixtetor.Galralin.CountryData.Districts;
using Ixtetor.Galralin.CountryData.Shared;
using Ixtetor.Galralin.CountryData.Subdistricts;
using Ixtetor.Galralin.CountryData.Subdivisions;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.ObjectMapping;
using Mapster;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<CountryDataDbContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Default")));
builder.Services.AddScoped<ICountryRepository, EfCoreCountryRepository>();
builder.Services.AddScoped<ISubdivisionRepository, EfCoreSubdivisionRepository>();
builder.Services.AddScoped<IDistrictRepository, EfCoreDistrictRepository>();
builder.Services.AddScoped<ISubdistrictRepository, EfCoreSubdistrictRepository>();
// Resolving the generic repository through the specific one means both service types yield the
// same instance within a scope.
builder.Services.AddScoped<IRepository<Subdivision, Guid>>(services => services.GetRequiredService<ISubdivisionRepository>());
builder.Services.AddScoped<IRepository<District, Guid>>(services => services.GetRequiredService<IDistrictRepository>());
builder.Services.AddScoped<CountryManager>();
builder.Services.AddScoped<DistrictManager>();
builder.Services.AddScoped<SubdistrictManager>();

builder.Services.AddDistributedMemoryCache();
// Open generic registration: any IDistributedCache<,> pairing resolves to the matching
// DistributedCache<,> singleton.
builder.Services.AddSingleton(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));

var mapping = new TypeAdapterConfig();
// Lookup entries take DisplayName from Name. Other members such as Id are left to Mapster's name
// matching.
mapping.NewConfig<Subdivision, LookupDto<Guid>>().Map(dest => dest.DisplayName, src => src.Name);
mapping.NewConfig<District, LookupDto<Guid>>().Map(dest => dest.DisplayName, src => src.Name);
builder.Services.AddSingleton<IObjectMapper>(new MapsterObjectMapper(mapping));
builder.Services.AddLocalization();
builder.Services.AddGalralinWeb();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var dbContext = scope.ServiceProvider.GetRequiredService<CountryDataDbContext>();
    // EnsureCreated returns true only when it created the database, so seeding runs once and an
    // existing database is never seeded again.
    if (dbContext.Database.EnsureCreated())
    {
        dbContext.Seed();
    }
}

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();
