using System.Reflection;
using BribeVik.Framework.Dependency;
using Castle.MicroKernel.Registration;
using MongoDB.Bson.Serialization;

namespace BribeVik.Framework.MongoDB.Repositories;

/// <summary>
/// 默认仓储注册器：<c>IMongoRepository&lt;实体&gt;</c> → <c>EMongoRepository&lt;上下文, 实体&gt;</c>（瞬态），
/// 并把实体的主键映射为文档的 <c>_id</c>。
/// </summary>
public class EMongoRepositoryRegistrar : IMongoRepositoryRegistrar
{
    /// <inheritdoc />
    public void RegisterForContext(Type contextType, IIocManager iocManager, IReadOnlyList<Type> entityTypes)
    {
        foreach (Type entityType in entityTypes)
        {
            MapPrimaryKey(entityType);
            iocManager.IocContainer.Register(
                Component.For(typeof(IMongoRepository<>).MakeGenericType(entityType))
                    .ImplementedBy(typeof(EMongoRepository<,>).MakeGenericType(contextType, entityType))
                    .LifestyleTransient());
        }
    }

    /// <summary>
    /// 还没有类映射时，登记一个以解析出的主键为 id 成员的映射，
    /// 这样 <c>[Key]</c> 标在非 Id 属性上的实体也能按 <c>_id</c> 读回。
    /// </summary>
    private static void MapPrimaryKey(Type entityType)
    {
        // A key declared on a base class is mapped there; the subclass's map inherits it.
        PropertyInfo primaryKey = entityType.GetProperty(EMongoPrimaryKeyResolver.Resolve(entityType));
        if (BsonClassMap.IsClassMapRegistered(primaryKey.DeclaringType))
        {
            return;
        }

        BsonClassMap classMap = new BsonClassMap(primaryKey.DeclaringType);
        classMap.AutoMap();
        classMap.MapIdMember(primaryKey.DeclaringType.GetProperty(primaryKey.Name));
        BsonClassMap.RegisterClassMap(classMap);
    }
}
