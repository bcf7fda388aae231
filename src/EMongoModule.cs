/*
 * Runs Mongo startup across the three module phases. PreInitialize only registers the
 * configuration and the repository registrar. Initialize registers this assembly by convention,
 * then discovers concrete context classes and adds them to the configuration. For each
 * registration it builds the context once, registers that instance as a singleton and registers
 * repositories for its scanned entity types. The _contexts list carries those same instances into
 * PostInitialize, which logs them, pings each one, reports transaction support and creates
 * indexes. Connection and index failures there are only logged, but a context that fails to
 * construct in Initialize stops startup.
 */
using System.Reflection;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Modules;
using BribeVik.Framework.MongoDB.Configuration;
using BribeVik.Framework.MongoDB.Repositories;
using BribeVik.Framework.Reflection;
using Castle.MicroKernel.Registration;

namespace BribeVik.Framework.MongoDB;

/// <summary>
/// MongoDB 模块：发现 <see cref="EMongoDbContext"/> 子类，为每个上下文的实体类型装配
/// <see cref="IMongoRepository{TEntity}"/>，并执行健康检查。
/// </summary>
[DependsOn(typeof(EKernelModule))]
public class EMongoModule : EModule
{
    /// <summary>
    /// 类型发现器，启动时用来枚举本进程里继承了 <see cref="EMongoDbContext"/> 的全部具体类。
    /// </summary>
    private readonly ITypeFinder _typeFinder;

    /// <summary>
    /// 已创建的上下文实例列表，供健康检查与通用信息输出阶段复用同一组上下文。
    /// </summary>
    private readonly List<EMongoDbContext> _contexts = new List<EMongoDbContext>();

    /// <summary>
    /// 创建 Mongo 数据上下文模块。
    /// </summary>
    /// <param name="typeFinder">类型发现器。</param>
    public EMongoModule(ITypeFinder typeFinder)
    {
        // The finder is used only in Initialize, through DiscoverContexts.
        _typeFinder = typeFinder;
    }

    /// <summary>
    /// 预初始化阶段：先登记框架自己的配置层（供其他前置模块写配置）。
    /// Mongo 上下文与仓储体系的真正装配延后到 <see cref="Initialize"/>，
    /// 因为上下文连的是业务库，而配置翻译发生在后续模块的预初始化里。
    /// </summary>
    public override void PreInitialize()
    {
        // Only registrations happen here, so modules whose PreInitialize runs later can still
        // resolve the configuration and fill it in before Initialize reads it.
        IocManager.Register<IEMongoConfiguration, EMongoConfiguration>();
        IocManager.Register<IMongoRepositoryRegistrar, EMongoRepositoryRegistrar>();
    }

    /// <summary>
    /// 初始化阶段：发现上下文类型、建立客户端、注册仓储；此时配置已经翻译完毕。
    /// </summary>
    public override void Initialize()
    {
        // Registers EMongoCommandExecutor<TContext> and the module's other ITransientDependency classes.
        IocManager.RegisterAssemblyByConvention(Assembly.GetExecutingAssembly());

        // Discovered types are added to whatever registrations the configuration already holds;
        // with none at all, no repositories are registered and PostInitialize finds an empty list.
        IEMongoConfiguration configuration = IocManager.Resolve<IEMongoConfiguration>();
        DiscoverContexts(configuration);
        if (configuration.Contexts.Count == 0)
        {
            return;
        }

        IMongoRepositoryRegistrar repositoryRegistrar = IocManager.Resolve<IMongoRepositoryRegistrar>();
        foreach (EMongoContextRegistration registration in configuration.Contexts)
        {
            // Construction resolves the connection here, so missing connection settings or a
            // missing database name throw during Initialize, not on first use.
            EMongoDbContext context = CreateContext(registration);
            _contexts.Add(context);

            // The context type is bound to this one instance, and a fresh random name each time
            // keeps the component names distinct.
            IocManager.IocContainer.Register(
                Component.For(registration.ContextType)
                    .Instance(context)
                    .Named(Guid.NewGuid().ToString("N"))
                    .LifestyleSingleton());

            // Repositories are registered for exactly the entity types that EMongoEntityScanner
            // returns for this context.
            repositoryRegistrar.RegisterForContext(
                registration.ContextType,
                IocManager,
                EMongoEntityScanner.GetEntityTypes(registration.ContextType));
        }
    }

    /// <summary>
    /// 后初始化阶段：探测每个上下文的库连通性并建立框架托管的索引；
    /// 不可用只记录告警、绝不阻塞启动 —— 其它模块的能力应当照常可用。
    /// </summary>
    public override void PostInitialize()
    {
        if (_contexts.Count == 0)
        {
            return;
        }

        // With two contexts named A and B this logs "MongoDB 上下文：2 个 —— A、B".
        Logger.Info($"MongoDB 上下文：{_contexts.Count} 个 —— " +
                    string.Join("、", _contexts.Select(context => context.GetType().Name)));

        foreach (EMongoDbContext context in _contexts)
        {
            ReportHealth(context);
        }
    }

    /// <summary>扫描程序集，把宿主应用提供的具体 Mongo 上下文类型加入配置。</summary>
    private void DiscoverContexts(IEMongoConfiguration configuration)
    {
        // Only public concrete subclasses qualify, so the abstract EMongoDbContext itself is never
        // added.
        foreach (Type type in _typeFinder.Find(type =>
                     type.IsPublic && !type.IsAbstract && type.IsClass &&
                     typeof(EMongoDbContext).IsAssignableFrom(type)))
        {
            configuration.AddContext(type);
        }
    }

    /// <summary>
    /// 创建单个上下文实例：登记里给了连接名时优先选用「连接名 string 构造函数」，
    /// 否则（或没有该构造函数时）退化到无参构造。
    /// </summary>
    /// <exception cref="EException">两种构造函数都没有。</exception>
    private static EMongoDbContext CreateContext(EMongoContextRegistration registration)
    {
        Type type = registration.ContextType;
        // The string constructor is tried only when the registration names a connection; if there
        // is no such constructor, creation falls back to the parameterless one.
        if (!string.IsNullOrWhiteSpace(registration.ConnectionStringName))
        {
            // NonPublic is included, so private and protected constructors are also used.
            ConstructorInfo namedConstructor = type.GetConstructor(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(string) }, null);
            if (namedConstructor != null)
            {
                return (EMongoDbContext)namedConstructor.Invoke(new object[] { registration.ConnectionStringName });
            }
        }

        ConstructorInfo parameterlessConstructor = type.GetConstructor(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
            null, Type.EmptyTypes, null);
        if (parameterlessConstructor == null)
        {
            throw new EException(
                $"Mongo 上下文「{type.FullName}」既没有无参构造函数，也没有 (string) 构造函数，框架无法创建它。请补一个无参构造，或一个接收连接名的构造。");
        }

        // A parameterless context constructor leaves the connection name to the attribute or
        // framework default inside the base constructor.
        return (EMongoDbContext)parameterlessConstructor.Invoke(null);
    }

    /// <summary>
    /// 探测本上下文的库是否可用，顺带输出事务能力摘要。
    /// </summary>
    private void ReportHealth(EMongoDbContext context)
    {
        // When the ping fails, both the transaction report and index creation are skipped for this
        // context.
        if (!TryPing(context))
        {
            return;
        }

        // The check runs after a successful ping, when the driver has already contacted the
        // server, so the cluster type reflects the real topology.
        if (!context.SupportsTransactions)
        {
            string warning =
                $"Mongo 连接「{context.ConnectionStringName}」（库 {context.DatabaseName}）" +
                $"连的是单机实例，不支持多文档事务：写操作立即生效、不参与工作单元回滚，跨关系库与 Mongo 的强一致事务不可用。";
            // The setting only changes the log level; the message text is the same.
            if (EAppSetting.Mongo.WarnOnStandalone)
            {
                Logger.Warn(warning);
            }
            else
            {
                Logger.Info(warning);
            }
        }
        else
        {
            Logger.Info($"Mongo 连接「{context.ConnectionStringName}」（库 {context.DatabaseName}）：" +
                        $"可用，服务端支持多文档事务。");
        }

        EnsureIndexes(context);
    }

    /// <summary>
    /// 把上下文声明的索引（<see cref="EMongoDbContext.OnConfiguringIndexes"/>）落到库上，并输出一行摘要日志。
    /// 建索引是幂等的（已存在的同名索引创建不报错、不重建），重复启动安全；建索引失败不阻塞启动。
    /// </summary>
    private void EnsureIndexes(EMongoDbContext context)
    {
        // When index creation on start is switched off, declared indexes are never applied by this
        // module.
        if (!EAppSetting.Mongo.EnsureIndexesOnStart)
        {
            return;
        }

        try
        {
            // The count is the number of declarations processed, so a restart with unchanged
            // indexes still logs the same number.
            int count = context.EnsureIndexes();
            if (count > 0)
            {
                Logger.Info($"Mongo 索引：{context.GetType().Name} 创建/确认 {count} 个索引。");
            }
        }
        catch (Exception exception)
        {
            // Any failure stops the remaining declarations for this context, since EnsureIndexes
            // processes them in a single loop.
            Logger.Warn($"Mongo 上下文「{context.GetType().Name}」建索引失败：{exception.Message}。" +
                        $"索引缺失不会让查询报错，但会退化成全集合扫描。");
        }
    }

    /// <summary>
    /// 对库执行一次 ping 命令，确认连接串可用且库能正常响应（服务离线 / 库名写错都会失败）。
    /// </summary>
    /// <returns>true 表示连通；false 表示不可用，调用方以警告告知后继续启动。</returns>
    private bool TryPing(EMongoDbContext context)
    {
        try
        {
            // The ping goes through the context's database handle, so it checks the same client
            // and database the repositories use.
            context.Database.RunCommand<global::MongoDB.Bson.BsonDocument>(new global::MongoDB.Bson.BsonDocument("ping", 1));
            return true;
        }
        catch (Exception exception)
        {
            Logger.Warn($"Mongo 连接「{context.ConnectionStringName}」当前不可用：{exception.Message}。" +
                        $"应用照常启动，但访问该库的接口会失败 —— 请检查 MongoDB 服务与连接串。");
            // Returning false lets the caller skip the rest of the health report for this context.
            return false;
        }
    }
}
