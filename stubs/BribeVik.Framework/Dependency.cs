// Stand-in for the framework core: the dependency-injection layer over Castle Windsor.
using System.Reflection;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace BribeVik.Framework.Dependency;

/// <summary>标记：按约定注册为瞬态服务（以自身类型）。</summary>
public interface ITransientDependency
{
}

/// <summary>容器管理器。</summary>
public interface IIocManager
{
    /// <summary>底层 Windsor 容器。</summary>
    IWindsorContainer IocContainer { get; }

    /// <summary>把实现注册为服务的单例。</summary>
    void Register<TType, TImpl>()
        where TType : class
        where TImpl : class, TType;

    /// <summary>解析服务。</summary>
    T Resolve<T>();

    /// <summary>按约定注册程序集里标了 <see cref="ITransientDependency"/> 的类（含开放泛型）。</summary>
    void RegisterAssemblyByConvention(Assembly assembly);
}

/// <summary>基于 Windsor 的容器管理器。</summary>
public class IocManager : IIocManager
{
    /// <inheritdoc />
    public IWindsorContainer IocContainer { get; } = new WindsorContainer();

    /// <inheritdoc />
    public void Register<TType, TImpl>()
        where TType : class
        where TImpl : class, TType
    {
        IocContainer.Register(Component.For<TType>().ImplementedBy<TImpl>().LifestyleSingleton());
    }

    /// <inheritdoc />
    public T Resolve<T>()
    {
        return IocContainer.Resolve<T>();
    }

    /// <inheritdoc />
    public void RegisterAssemblyByConvention(Assembly assembly)
    {
        IocContainer.Register(Classes.FromAssembly(assembly)
            .BasedOn<ITransientDependency>()
            .WithServiceSelf()
            .LifestyleTransient());
    }
}
