// Stand-in for the framework core: the module base class and its dependency marker.
using BribeVik.Framework.Dependency;
using Castle.Core.Logging;

namespace BribeVik.Framework.Modules;

/// <summary>模块基类：宿主设好 IocManager 与 Logger 后依次调用三个阶段。</summary>
public abstract class EModule
{
    /// <summary>宿主注入的容器管理器。</summary>
    public IIocManager IocManager { get; set; }

    /// <summary>日志；宿主未设置时不输出。</summary>
    public ILogger Logger { get; set; } = NullLogger.Instance;

    /// <summary>预初始化阶段。</summary>
    public virtual void PreInitialize()
    {
    }

    /// <summary>初始化阶段。</summary>
    public virtual void Initialize()
    {
    }

    /// <summary>后初始化阶段。</summary>
    public virtual void PostInitialize()
    {
    }
}

/// <summary>声明模块依赖的其他模块。</summary>
[AttributeUsage(AttributeTargets.Class)]
public class DependsOnAttribute : Attribute
{
    /// <summary>创建依赖声明。</summary>
    public DependsOnAttribute(params Type[] dependedModuleTypes)
    {
        DependedModuleTypes = dependedModuleTypes;
    }

    /// <summary>被依赖的模块类型。</summary>
    public Type[] DependedModuleTypes { get; }
}
