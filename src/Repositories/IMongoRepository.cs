namespace BribeVik.Framework.MongoDB.Repositories;

/// <summary>实体的 Mongo 仓储：按主键（即文档 <c>_id</c>）读写整份文档。</summary>
/// <typeparam name="TEntity">实体类型。</typeparam>
public interface IMongoRepository<TEntity> where TEntity : class
{
    /// <summary>取集合里的全部实体。</summary>
    List<TEntity> GetAllList();

    /// <summary>按主键取实体；不存在时为 null。</summary>
    TEntity Get(object id);

    /// <summary>插入实体；主键为默认值时先补一个新值。</summary>
    TEntity Insert(TEntity entity);

    /// <summary>用实体替换主键相同的文档。</summary>
    TEntity Update(TEntity entity);

    /// <summary>删除主键相同的文档。</summary>
    void Delete(TEntity entity);
}
