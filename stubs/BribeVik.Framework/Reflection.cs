// Stand-in for the framework core: type discovery over the loaded assemblies.
namespace BribeVik.Framework.Reflection;

/// <summary>类型发现器。</summary>
public interface ITypeFinder
{
    /// <summary>找出满足条件的类型。</summary>
    Type[] Find(Func<Type, bool> predicate);
}

/// <summary>在当前应用域已加载的程序集里找类型。</summary>
public class TypeFinder : ITypeFinder
{
    /// <inheritdoc />
    public Type[] Find(Func<Type, bool> predicate)
    {
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic)
            .SelectMany(assembly => assembly.GetTypes())
            .Where(predicate)
            .ToArray();
    }
}
