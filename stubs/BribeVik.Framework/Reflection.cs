// Stand-in for the framework core: type discovery over the loaded assemblies.
using System.Reflection;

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
            .SelectMany(GetTypes)
            .Where(predicate)
            .ToArray();
    }

    /// <summary>取程序集的类型；部分类型加载失败时保留能加载的那些。</summary>
    private static IEnumerable<Type> GetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            return exception.Types.Where(type => type != null);
        }
    }
}
