namespace BribeVik.Framework.MongoDB.Configuration;

/// <summary>
/// Mongo 模块配置：登记要由框架创建的上下文。其他模块可在预初始化阶段解析它并补登记（例如指定连接名）。
/// </summary>
public interface IEMongoConfiguration
{
    /// <summary>已登记的上下文，按登记顺序。</summary>
    IReadOnlyList<EMongoContextRegistration> Contexts { get; }

    /// <summary>登记一个上下文类型；同一类型再次登记时保留首次登记。</summary>
    /// <param name="contextType">上下文类型。</param>
    /// <param name="connectionStringName">连接名；为空则由上下文自己决定。</param>
    void AddContext(Type contextType, string connectionStringName = null);
}
