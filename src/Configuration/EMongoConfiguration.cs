namespace BribeVik.Framework.MongoDB.Configuration;

/// <summary>
/// <see cref="IEMongoConfiguration"/> 的默认实现：每个上下文类型只保留一条登记。
/// </summary>
public class EMongoConfiguration : IEMongoConfiguration
{
    /// <summary>已登记的上下文，按登记顺序。</summary>
    private readonly List<EMongoContextRegistration> _contexts = new List<EMongoContextRegistration>();

    /// <inheritdoc />
    public IReadOnlyList<EMongoContextRegistration> Contexts { get => _contexts; }

    /// <inheritdoc />
    public void AddContext(Type contextType, string connectionStringName = null)
    {
        // The first registration wins, so a name given in another module's PreInitialize survives
        // the module's own discovery.
        if (_contexts.Any(registration => registration.ContextType == contextType))
        {
            return;
        }

        _contexts.Add(new EMongoContextRegistration(contextType, connectionStringName));
    }
}
