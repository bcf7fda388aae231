using BribeVik.Framework.Dependency;

namespace BribeVik.Framework.MongoDB.Repositories;

/// <summary>为一个上下文的实体类型注册 <see cref="IMongoRepository{TEntity}"/>。</summary>
public interface IMongoRepositoryRegistrar
{
    /// <summary>为上下文的每个实体类型注册仓储。</summary>
    /// <param name="contextType">上下文类型。</param>
    /// <param name="iocManager">容器管理器。</param>
    /// <param name="entityTypes">上下文的实体类型。</param>
    void RegisterForContext(Type contextType, IIocManager iocManager, IReadOnlyList<Type> entityTypes);
}
