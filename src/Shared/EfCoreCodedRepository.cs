/*
 * Gives districts and subdistricts one shared set of queries. A derived repository names its
 * parent key once, as an expression in ParentId, and supplies WithNavigationProperties to pair an
 * entity with its parent. The base uses that expression inside SQL predicates, and also compiles
 * and caches it through ParentIdOf to read parent ids from loaded rows. Count and list share
 * ApplyFilter, and the navigation list runs the normal list first, then loads every parent for
 * that page in one query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Entities;
using Ixtetor.Galralin.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.CountryData.Shared;

/// <summary>A district or a subdistrict.</summary>
public interface ICodedEntity
{
    int NumericCode { get; }

    string Code { get; }

    string Name { get; }
}

/// <summary>The queries that districts and subdistricts share.</summary>
public abstract class EfCoreCodedRepository<TEntity, TParent, TWithNavigationProperties> : EfCoreRepository<TEntity, Guid>
    where TEntity : class, ICodedEntity
    where TParent : class
{
    protected EfCoreCodedRepository(DbContext dbContext) : base(dbContext)
    {
    }

    // Compiled once for each entity type.
    private static Func<TEntity, Guid>? _parentIdOf;

    /// <summary>
    /// Needed as an expression rather than a delegate so ApplyFilter can build a translatable
    /// predicate from it.
    /// </summary>
    protected abstract Expression<Func<TEntity, Guid>> ParentId { get; }

    /// <summary>
    /// Compiles ParentId on first use and keeps the delegate in a static field, which the runtime
    /// holds separately for each closed generic type.
    /// </summary>
    protected Func<TEntity, Guid> ParentIdOf => _parentIdOf ??= ParentId.Compile();

    protected abstract TWithNavigationProperties WithNavigationProperties(TEntity entity, TParent? parent);

    public async Task<TEntity> GetAsync(string code)
    {
        return await DbContext.Set<TEntity>().FirstOrDefaultAsync(e => e.Code == code) ?? throw new EntityNotFoundException(typeof(TEntity), code);
    }

    /// <summary>
    /// FindAsync returns null for an unknown parent id, and WithNavigationProperties then receives
    /// null as the parent.
    /// </summary>
    public async Task<TWithNavigationProperties> GetWithNavigationPropertiesAsync(Guid id)
    {
        var entity = await GetAsync(id);
        return WithNavigationProperties(entity, await DbContext.Set<TParent>().FindAsync(ParentIdOf(entity)));
    }

    public async Task<long> GetCountAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? parentId)
    {
        return await ApplyFilter(filterText, numericCodeMin, numericCodeMax, code, name, parentId).LongCountAsync();
    }

    public async Task<List<TEntity>> GetListAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? parentId, string? sorting, int maxResultCount, int skipCount)
    {
        return await ApplyFilter(filterText, numericCodeMin, numericCodeMax, code, name, parentId)
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(ICodedEntity.Name) : sorting)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync();
    }

    /// <summary>
    /// Filters, sorts and pages as GetListAsync does, then carries each row's parent.
    /// </summary>
    public async Task<List<TWithNavigationProperties>> GetListWithNavigationPropertiesAsync(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? parentId, string? sorting, int maxResultCount, int skipCount)
    {
        // Parents are loaded by one extra query for the page instead of one per row. TParent is
        // only known as a class, so its key is reached through EF.Property under the name "Id" and
        // must be a Guid.
        var entities = await GetListAsync(filterText, numericCodeMin, numericCodeMax, code, name, parentId, sorting, maxResultCount, skipCount);
        // Distinct drops repeats: ten districts spread over three subdivisions yield three ids.
        var parentIds = entities.Select(ParentIdOf).Distinct().ToList();
        var parents = await DbContext.Set<TParent>().Where(p => parentIds.Contains(EF.Property<Guid>(p, "Id"))).ToListAsync();
        // Keys come from each tracked entry's Id value. A parent id with no row is simply absent,
        // and GetValueOrDefault below gives null for it.
        var parentById = parents.ToDictionary(p => DbContext.Entry(p).Property<Guid>("Id").CurrentValue);
        return entities.Select(e => WithNavigationProperties(e, parentById.GetValueOrDefault(ParentIdOf(e)))).ToList();
    }

    protected virtual IQueryable<TEntity> ApplyFilter(string? filterText, int? numericCodeMin, int? numericCodeMax, string? code, string? name, Guid? parentId)
    {
        // Builds entity => parentKey == constant from ParentId's own body and parameter so EF Core
        // can translate it. A null parentId becomes Guid.Empty here, but the WhereIf below never
        // applies the predicate in that case.
        var parentIdOf = ParentId;
        var parentMatches = Expression.Lambda<Func<TEntity, bool>>(Expression.Equal(parentIdOf.Body, Expression.Constant(parentId.GetValueOrDefault())), parentIdOf.Parameters);
        return DbContext.Set<TEntity>()
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.Code.Contains(filterText!) || e.Name.Contains(filterText!))
            .WhereIf(numericCodeMin.HasValue, e => e.NumericCode >= numericCodeMin!.Value)
            .WhereIf(numericCodeMax.HasValue, e => e.NumericCode <= numericCodeMax!.Value)
            .WhereIf(!string.IsNullOrWhiteSpace(code), e => e.Code.Contains(code!))
            .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name.Contains(name!))
            .WhereIf(parentId.HasValue, parentMatches);
    }
}
