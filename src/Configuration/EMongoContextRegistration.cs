/*
 * Immutable record of one context type and the connection name chosen for it. Both values are set
 * only in the constructor, and neither argument is checked here.
 */
namespace BribeVik.Framework.MongoDB.Configuration;

/// <summary>一条上下文登记：上下文类型与（可选的）连接名。</summary>
public class EMongoContextRegistration
{
    /// <summary>创建一条上下文登记。</summary>
    /// <param name="contextType">上下文类型。</param>
    /// <param name="connectionStringName">连接名；为空则由上下文自己决定。</param>
    public EMongoContextRegistration(Type contextType, string connectionStringName)
    {
        ContextType = contextType;
        ConnectionStringName = connectionStringName;
    }

    /// <summary>上下文类型。</summary>
    public Type ContextType { get; }

    /// <summary>连接名（可空）。</summary>
    public string ConnectionStringName { get; }
}
