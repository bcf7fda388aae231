/*
 * Turns a connection name into a live Mongo client and database handle during construction, and
 * maps entity types to collections through EMongoCollectionNameResolver. The connection name comes
 * from the constructor argument, then the class's [EConnectionStringName], then the framework
 * default. Connection string and database name are resolved once and kept read-only, so bad
 * configuration throws before any client exists. Index declarations are gathered by running the
 * overridable OnConfiguringIndexes against a fresh builder. EnsureIndexes replays them one by one
 * through a generic helper that it closes over each entity type by reflection.
 * SupportsTransactions reads the driver's cluster description each time it is asked.
 */
using System.Collections.Concurrent;
using System.Reflection;
using BribeVik.Framework.Config;
using MongoDB.Driver;

namespace BribeVik.Framework.MongoDB;

/// <summary>
/// MongoDB 数据上下文基类：对应一个<strong>独立的 Mongo 库（database）</strong>，自管连接与数据库名。
/// <para>
/// 这是一个与 <c>EDbContext</c>（关系库）<strong>完全并列</strong>的类型 ——
/// 不是它的子类。Mongo 没有 SQL、事务、DbSet，强行复用关系库的类型体系等于在骗自己。
/// 框架自建的辅助表若想放进 Mongo，单独建一个叫 Framework 的 Mongo 上下文即可，
/// 默认事务上下文约定同样扫不到它（那个约定只找继承 <c>EDbContext</c> 的类）。
/// </para>
/// <para>
/// 契约：
/// <list type="bullet">
/// <item>连接串与库名解析复用 <see cref="EConnectionString"/>，上下文只决定解析的<strong>键名</strong>；
/// 应用可用 <c>[EConnectionStringName("名字")]</c> 一行改绑，主仓库 appsettings 零改动。</item>
/// <item>取库必须显式给出库名：连接设置的 <c>Database</c> 优先，其次连接串路径段，
/// 都没有就启动失败 —— 框架不替库发明默认名，避免写进不相干的库。</item>
/// <item>驱动内建连接池，每个上下文一个 <see cref="MongoClient"/> 单例，禁止按请求新建客户端。</item>
/// <item>本上下文<strong>不参与工作单元</strong> —— Mongo 写操作立即生效，不登记 <c>UnitOfWork</c>，
/// 不纳入事务上下文（详见 MongoDB.md）。</item>
/// </list>
/// </para>
/// </summary>
public abstract class EMongoDbContext
{
    /// <summary>
    /// 构造 Mongo 数据上下文：解析连接串与库名，建立客户端与数据库句柄。
    /// </summary>
    /// <param name="connectionStringName">
    /// 连接名（应用自选）；为空则取本类的 <c>[EConnectionStringName]</c> 特性，
    /// 再不写就落框架的 Mongo 约定名 <c>EAppSetting.Mongo.ConnectionStringName</c>。
    /// </param>
    /// <exception cref="EException">找不到连接配置，或连接配置里没有库名 —— 启动即失败，不让问题拖到第一次访问。</exception>
    public EMongoDbContext(string connectionStringName = null)
    {
        // Only an explicitly passed name is trimmed, for example " Orders " becomes "Orders"; when
        // the attribute lookup yields null, the framework's Mongo default name is used as it
        // stands.
        ConnectionStringName = string.IsNullOrWhiteSpace(connectionStringName)
            ? EConnectionStringNameAttribute.GetName(GetType())
              ?? EAppSetting.Mongo.ConnectionStringName
            : connectionStringName.Trim();

        // Both a missing entry and an entry without a connection string end in the same exception
        // below, raised before a client is built.
        EConnectionStringSetting setting = EConfig.ResolveConnectionString(ConnectionStringName);
        if (setting == null || !setting.HasConnectionString)
        {
            throw new EException(
                $"Mongo 上下文「{GetType().FullName}」找不到连接配置：ConnectionStrings:{ConnectionStringName}。" +
                $"请在配置里补上该连接（对象形式写 :ConnectionString，或直接写连接串），或在上下文类上用 [EConnectionStringName(\"名字\")] 指向另一份连接配置。");
        }

        // ConnectionString is stored first, but ResolveDatabaseName reads from the setting object
        // rather than from this property.
        ConnectionString = setting.ConnectionString;
        DatabaseName = ResolveDatabaseName(setting);

        // Each context instance owns one client; the module builds each context once and registers
        // that instance as a singleton.
        Client = new MongoClient(ConnectionString);
        Database = Client.GetDatabase(DatabaseName);
    }

    /// <summary>本上下文解析所用的连接名。</summary>
    public string ConnectionStringName { get; }

    /// <summary>已解析的连接串。</summary>
    public string ConnectionString { get; }

    /// <summary>已解析的库名。</summary>
    public string DatabaseName { get; }

    /// <summary>
    /// 连接本库用的 <see cref="IMongoClient"/>。驱动管理连接池，整个进程一个实例，禁止按请求新建。
    /// </summary>
    public IMongoClient Client { get; }

    /// <summary>本上下文绑定的 Mongo 库。</summary>
    public IMongoDatabase Database { get; }

    /// <summary>
    /// 当前服务端<strong>是否支持多文档事务</strong>（副本集 / 分片才支持；单机实例不支持）。
    /// 拓扑未知（刚起连接、还没握过手）时乐观地按支持处理，首次真正连通后会反映真实拓扑。
    /// </summary>
    public bool SupportsTransactions
    {
        get
        {
            try
            {
                // Any cluster type other than Standalone counts as supporting transactions, so a
                // topology that is not yet known (before the first handshake) reports true.
                return Client.Cluster.Description.Type != global::MongoDB.Driver.Core.Clusters.ClusterType.Standalone;
            }
            catch (Exception)
            {
                // If the description cannot be read at all, the answer is no support.
                return false;
            }
        }
    }

    /// <summary>获取实体对应的集合，集合名按 <c>EMongoCollectionNameResolver.Resolve</c> 确定。</summary>
    /// <typeparam name="TEntity">实体类型。</typeparam>
    /// <returns>该实体对应的集合。</returns>
    public IMongoCollection<TEntity> Collection<TEntity>() where TEntity : class
    {
        // The collection name is resolved again on every call, with nothing cached; a [Table] name
        // wins over the type name.
        return Database.GetCollection<TEntity>(EMongoCollectionNameResolver.Resolve(typeof(TEntity)));
    }

    // ------------------------------------------------------------------
    // 索引
    // ------------------------------------------------------------------

    /// <summary>
    /// 子上下文通过覆盖本方法声明索引：复合索引、唯一索引——固化模板的小程序查询和 id
    /// 回查都依赖后端索引才有好性能，而索引如果不进代码一重建实例就丢了。
    /// 不覆盖则本上下文没有框架托管的索引。
    /// </summary>
    /// <param name="builder">声明索引的构建器。</param>
    protected virtual void OnConfiguringIndexes(EMongoIndexBuilder builder)
    {
    }

    /// <summary>
    /// 取本上下文声明的全部索引（只读，供启动报告与诊断使用）。
    /// </summary>
    public IReadOnlyList<EMongoIndexDefinition> GetIndexDefinitions()
    {
        // A new builder on each call means the override runs again every time and the result holds
        // only that run's declarations, so repeated calls do not pile up duplicates.
        EMongoIndexBuilder builder = new EMongoIndexBuilder();
        OnConfiguringIndexes(builder);
        return builder.Definitions;
    }

    /// <summary>
    /// 把声明的索引落到库上：逐条创建，已存在的同名同键同选项索引创建是幂等的（不报错、不重建），
    /// 所以重复启动安全。
    /// </summary>
    /// <returns>本次处理的索引数量。</returns>
    public int EnsureIndexes()
    {
        IReadOnlyList<EMongoIndexDefinition> definitions = GetIndexDefinitions();
        if (definitions.Count == 0)
        {
            return 0;
        }

        int created = 0;
        foreach (EMongoIndexDefinition definition in definitions)
        {
            // CreateIndexFor needs TEntity as a compile-time type, but the definition only carries
            // a Type, so the private generic method is looked up by name and closed over that type
            // here.
            MethodInfo method = typeof(EMongoDbContext)
                .GetMethod(nameof(CreateIndexFor), BindingFlags.Instance | BindingFlags.NonPublic)!
                .MakeGenericMethod(definition.EntityType);
            // The helper always returns 1, so the total equals the number of declarations
            // processed, not the number of indexes that were actually new.
            created += (int)method.Invoke(this, new object[] { definition })!;
        }

        return created;
    }

    /// <summary>为单个实体类型的一条索引声明调用驱动的建索引 API（强类型，避免在运行时反射 CreateIndexModel 的泛型参数）。</summary>
    private int CreateIndexFor<TEntity>(EMongoIndexDefinition definition) where TEntity : class
    {
        // Every field is indexed in ascending order; the declaration has no way to ask for
        // descending.
        List<IndexKeysDefinition<TEntity>> columns = new List<IndexKeysDefinition<TEntity>>();
        foreach (string fieldName in definition.FieldNames)
        {
            columns.Add(Builders<TEntity>.IndexKeys.Ascending(fieldName));
        }

        // Keys are combined in declaration order, which makes a multi-field declaration a compound
        // index; no index name is given, so the driver picks its default name.
        CreateIndexModel<TEntity> model = new CreateIndexModel<TEntity>(
            Builders<TEntity>.IndexKeys.Combine(columns),
            new CreateIndexOptions { Unique = definition.Unique });
        Collection<TEntity>().Indexes.CreateOne(model);
        return 1;
    }

    /// <summary>从连接设置 / 连接串里解析库名：显式库名优先，连接串路径段是回退。</summary>
    /// <exception cref="EException">两处都没有库名 —— 启动即失败，框架不为库发明默认名。</exception>
    private string ResolveDatabaseName(EConnectionStringSetting setting)
    {
        if (!string.IsNullOrWhiteSpace(setting.Database))
        {
            return setting.Database;
        }

        string databaseFromConnectionString = null;
        try
        {
            databaseFromConnectionString = MongoUrl.Create(setting.ConnectionString).DatabaseName;
        }
        catch (Exception)
        {
            // 连接串不是合法的 mongodb 地址（例如连的是 sqlserver）会在这里抛出，
            // 库名一样解析不出来，落入下面的异常。
        }

        if (!string.IsNullOrWhiteSpace(databaseFromConnectionString))
        {
            return databaseFromConnectionString;
        }

        // Reached when neither source names a database, including when the connection string could
        // not be parsed as a Mongo URL.
        throw new EException(
            $"Mongo 连接「{setting.Name}」没有指定库名：连接串里没有库名，配置里也没有。" +
            $"请在 ConnectionStrings:{setting.Name}:Database 写上库名，" +
            $"或把库名写进连接串（mongodb://host:27017/库名）。取库必须显式给出库名，框架不会替你选一个默认库。");
    }
}
