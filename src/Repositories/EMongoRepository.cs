/*
 * Generic CRUD repository over one entity's collection in a context. The primary key property name
 * is resolved once, in the constructor. Get, Update and Delete all build an equality filter on
 * that key through ById, and Insert fills an empty key before writing.
 */
using MongoDB.Driver;

namespace BribeVik.Framework.MongoDB.Repositories;

/// <summary>
/// <see cref="IMongoRepository{TEntity}"/> 的实现：作用于上下文的 <c>Collection&lt;TEntity&gt;()</c>，
/// 主键取 <see cref="EMongoPrimaryKeyResolver.Resolve"/> 解析出的属性。
/// </summary>
/// <typeparam name="TContext">实体所在的 Mongo 数据上下文。</typeparam>
/// <typeparam name="TEntity">实体类型。</typeparam>
public class EMongoRepository<TContext, TEntity> : IMongoRepository<TEntity>
    where TContext : EMongoDbContext
    where TEntity : class
{
    /// <summary>实体所在的上下文。</summary>
    private readonly TContext _context;

    /// <summary>主键属性名。</summary>
    private readonly string _primaryKeyName;

    /// <summary>创建仓储。</summary>
    /// <param name="context">实体所在的上下文。</param>
    public EMongoRepository(TContext context)
    {
        _context = context;
        // Resolve throws EException for a type with neither a [Key] nor an Id property.
        // Constructing a repository for such a type therefore fails.
        _primaryKeyName = EMongoPrimaryKeyResolver.Resolve(typeof(TEntity));
    }

    /// <inheritdoc />
    public List<TEntity> GetAllList()
    {
        // The empty filter matches every document, and the whole collection is loaded into memory.
        return _context.Collection<TEntity>().Find(FilterDefinition<TEntity>.Empty).ToList();
    }

    /// <inheritdoc />
    public TEntity Get(object id)
    {
        // When no document has this key, the result is null, as the tests assert after a delete.
        return _context.Collection<TEntity>().Find(ById(id)).FirstOrDefault();
    }

    /// <inheritdoc />
    public TEntity Insert(TEntity entity)
    {
        // A key is filled only when it still holds its default. This runs before InsertOne, so the
        // caller's object carries the stored key when it is returned.
        EMongoPrimaryKeyResolver.EnsureValue(entity, _primaryKeyName);
        _context.Collection<TEntity>().InsertOne(entity);
        return entity;
    }

    /// <inheritdoc />
    public TEntity Update(TEntity entity)
    {
        // The whole stored document is replaced by the one whose key matches. When none matches,
        // nothing is written and no error is raised.
        _context.Collection<TEntity>().ReplaceOne(ById(EMongoPrimaryKeyResolver.GetValue(entity, _primaryKeyName)), entity);
        return entity;
    }

    /// <inheritdoc />
    public void Delete(TEntity entity)
    {
        // DeleteOne removes at most one document, and an unknown key deletes nothing.
        _context.Collection<TEntity>().DeleteOne(ById(EMongoPrimaryKeyResolver.GetValue(entity, _primaryKeyName)));
    }

    /// <summary>按主键匹配的过滤条件；字段名经类映射落到 <c>_id</c>。</summary>
    private FilterDefinition<TEntity> ById(object id)
    {
        return Builders<TEntity>.Filter.Eq(_primaryKeyName, id);
    }
}
