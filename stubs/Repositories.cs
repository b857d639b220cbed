// Stand-in for the maker's Galralin framework (not served by any registry): the generic repository
// with its EF Core implementation, and the queryable helpers that the services use.
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : class
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();

        /// <summary>Throws EntityNotFoundException when no row has this key.</summary>
        Task<TEntity> GetAsync(TKey id);

        Task<TEntity> InsertAsync(TEntity entity);

        Task<TEntity> UpdateAsync(TEntity entity);

        Task DeleteAsync(TKey id);
    }

    public class EfCoreRepository<TEntity, TKey> : IRepository<TEntity, TKey> where TEntity : class
    {
        protected DbContext DbContext { get; }

        public EfCoreRepository(DbContext dbContext)
        {
            DbContext = dbContext;
        }

        public Task<IQueryable<TEntity>> GetQueryableAsync()
        {
            return Task.FromResult<IQueryable<TEntity>>(DbContext.Set<TEntity>());
        }

        public async Task<TEntity> GetAsync(TKey id)
        {
            return await DbContext.Set<TEntity>().FindAsync(id) ?? throw new EntityNotFoundException(typeof(TEntity), id);
        }

        public async Task<TEntity> InsertAsync(TEntity entity)
        {
            DbContext.Add(entity);
            await DbContext.SaveChangesAsync();
            return entity;
        }

        public async Task<TEntity> UpdateAsync(TEntity entity)
        {
            DbContext.Update(entity);
            await DbContext.SaveChangesAsync();
            return entity;
        }

        public async Task DeleteAsync(TKey id)
        {
            var entity = await DbContext.Set<TEntity>().FindAsync(id);
            if (entity != null)
            {
                DbContext.Remove(entity);
                await DbContext.SaveChangesAsync();
            }
        }
    }
}

namespace System.Linq
{
    public static class GalralinQueryableExtensions
    {
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
        {
            return condition ? query.Where(predicate) : query;
        }

        public static IQueryable<T> PageBy<T>(this IQueryable<T> query, int skipCount, int maxResultCount)
        {
            return query.Skip(skipCount).Take(maxResultCount);
        }
    }
}
