using BribeVik.Framework.Dependency;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace BribeVik.Framework.MongoDB;

/// <summary>
/// Mongo 原生能力执行器：把上下文里的 <see cref="IMongoDatabase"/> / 集合准备好，
/// 业务代码可以<strong>直接写 Mongo 原生语言</strong>。
/// <para>
/// 不在查询语言（指定库的「聚合分页 / 求和 / 分组」）能表达的地方，框架不硬造一套
/// 自己的方法，而是把管道 / 命令的构造权交给使用者：
/// <list type="bullet">
/// <item>聚合管道：管道 JSON 字符串 → <see cref="BsonDocument"/> 阶段列表。</item>
/// <item>任意数据库命令：命令 JSON 字符串 → <see cref="BsonDocument"/> 命令对象。</item>
/// </list>
/// 解析失败以 <see cref="EException"/> 抛出，业务层无需依赖 MongoDB.Bson 解析类型。
/// 交付命令返回的 <see cref="BsonDocument"/> 可直接序列化给前端（形如 numberLong）。
/// </para>
/// </summary>
/// <typeparam name="TContext">命令所作用的 Mongo 数据上下文类型。</typeparam>
public class EMongoCommandExecutor<TContext> : ITransientDependency
    where TContext : EMongoDbContext
{
    /// <summary>
    /// 绑定到的 Mongo 数据上下文，它提供 <see cref="IMongoDatabase"/> 与集合实例。
    /// </summary>
    private readonly TContext _context;

    /// <summary>
    /// 构造执行器。
    /// </summary>
    /// <param name="context">Mongo 数据上下文。</param>
    /// <exception cref="EException"><paramref name="context"/> 为空。</exception>
    public EMongoCommandExecutor(TContext context)
    {
        if (context == null)
        {
            throw new EException("构造 EMongoCommandExecutor 需要 Mongo 上下文，收到 null。");
        }

        _context = context;
    }

    /// <summary>
    /// 当前绑定的 Mongo 数据上下文，可直接取 <c>Database</c> / <c>Collection&lt;TEntity&gt;()</c> 走 MongoDB.Driver 全部原生能力。
    /// </summary>
    protected TContext Context { get => _context; }

    // ==================== 聚合管道 ====================

    /// <summary>
    /// 同步执行聚合管道，返回不经过实体反序列化的原始 <see cref="BsonDocument"/> 列表，适合直接交付前端。
    /// </summary>
    /// <typeparam name="TEntity">管道作用的集合对应实体类型。</typeparam>
    /// <param name="pipelineJson">管道阶段的原生 JSON 数组，如 <c>[{ "$match": { ... } }, { "$group": { ... } }]</c>。</param>
    /// <returns>每个文档是一行聚合结果，数值类型保留 Mongo 原生值。</returns>
    /// <exception cref="EException"><para><paramref name="pipelineJson"/> 为空白。</para><para>管道 JSON 解析失败。</para></exception>
    public List<BsonDocument> Aggregate<TEntity>(string pipelineJson) where TEntity : class
    {
        // Parsing runs before the collection is touched, so bad JSON fails without a server round
        // trip. The stage list converts implicitly to a pipeline whose output is BsonDocument, so
        // entity deserialization is skipped.
        PipelineDefinition<TEntity, BsonDocument> pipeline = ParsePipeline(pipelineJson);
        // ToList drains the whole cursor into memory synchronously, so large results should be
        // limited by a stage in the pipeline.
        return _context.Collection<TEntity>().Aggregate(pipeline).ToList();
    }

    /// <summary>
    /// 异步执行聚合管道，返回不经过实体反序列化的原始 <see cref="BsonDocument"/> 列表，适合直接交付前端。
    /// </summary>
    /// <typeparam name="TEntity">管道作用的集合对应实体类型。</typeparam>
    /// <param name="pipelineJson">管道阶段的原生 JSON 数组，如 <c>[{ "$match": { ... } }, { "$group": { ... } }]</c>。</param>
    /// <returns>每个文档是一行聚合结果，数值类型保留 Mongo 原生值。</returns>
    /// <exception cref="EException"><para><paramref name="pipelineJson"/> 为空白。</para><para>管道 JSON 解析失败。</para></exception>
    public async Task<List<BsonDocument>> AggregateAsync<TEntity>(string pipelineJson) where TEntity : class
    {
        PipelineDefinition<TEntity, BsonDocument> pipeline = ParsePipeline(pipelineJson);
        return await _context.Collection<TEntity>().Aggregate(pipeline).ToListAsync();
    }

    /// <summary>
    /// 将管道 JSON（一个 BSON 文档数组）解析为阶段文档列表。
    /// </summary>
    /// <param name="pipelineJson">管道阶段的原生 JSON 数组。</param>
    /// <returns>管道阶段列表。</returns>
    /// <exception cref="EException"><para><paramref name="pipelineJson"/> 为空白。</para><para>JSON 不是合法的 BSON 文档数组。</para></exception>
    private static List<BsonDocument> ParsePipeline(string pipelineJson)
    {
        // Null, empty and whitespace-only input are all rejected here, before the serializer sees
        // them.
        if (string.IsNullOrWhiteSpace(pipelineJson))
        {
            throw new EException("聚合管道不能为空 —— 至少要有一个阶段（如 [{ \"$match\": {} }]）。");
        }

        try
        {
            // The text is read as Mongo extended JSON, so forms like NumberLong(5) or {"$oid":
            // ...} keep their BSON types.
            BsonArray array = BsonSerializer.Deserialize<BsonArray>(pipelineJson.Trim());
            // An element that is not a document, e.g. the 1 in [1], throws on AsBsonDocument and
            // is turned into an EException by the catch below.
            return array.Values.Select(value => value.AsBsonDocument).ToList();
        }
        catch (Exception exception) when (exception is not EException)
        {
            // The filter stops an EException from being wrapped a second time.
            throw new EException($"聚合管道 JSON 解析失败：{exception.Message}。管道必须是 JSON 数组，形如 [{{ \"$match\": {{ \"Status\": 1 }} }}]。");
        }
    }

    // ==================== 原生命令 ====================

    /// <summary>
    /// 执行一条任意的 Mongo 数据库命令：命令 JSON 解析后直接下发给服务器，原样返回服务器响应文档。
    /// <para>
    /// 覆盖「指定库的命令」的全部空间而不止于聚合：<c>count</c>、<c>findAndModify</c>、<c>distinct</c>、<c>dbStats</c>、
    /// 管理命令（<c>create</c> / <c>drop</c> / <c>renameCollection</c>）、诊断命令
    /// （<c>serverStatus</c> / <c>collStats</c> / <c>explain</c>）……凡能写成「库的命令 + 参数」的，都在这里。
    /// </para>
    /// </summary>
    /// <param name="commandJson">命令的原生 JSON 文档，如 <c>{ "count": "T_0001", "query": { "Status": 1 } }</c>。</param>
    /// <returns>服务器返回的命令响应文档，数值类型保留 Mongo 原生值。</returns>
    /// <exception cref="EException"><para><paramref name="commandJson"/> 为空白。</para><para>命令 JSON 解析失败。</para></exception>
    public BsonDocument RunCommand(string commandJson)
    {
        // Checked here because ParseDocument does no blank check of its own.
        if (string.IsNullOrWhiteSpace(commandJson))
        {
            throw new EException("执行原生 Mongo 命令需要命令 JSON，收到空值。");
        }

        BsonDocument command = ParseDocument(commandJson);
        // The command goes to this context's database, not to admin. Only parse errors become
        // EException; a failure the server reports surfaces as the driver's own exception.
        return _context.Database.RunCommand<BsonDocument>(command);
    }

    /// <summary>
    /// 将单个 JSON 文档解析为 <see cref="BsonDocument"/>。
    /// </summary>
    /// <param name="json">原生文档 JSON。</param>
    /// <returns>解析后的（可变）BSON 文档。</returns>
    /// <exception cref="EException">JSON 不是合法的 BSON 文档。</exception>
    private static BsonDocument ParseDocument(string json)
    {
        try
        {
            // Input must be exactly one JSON document; an array or trailing text fails to parse
            // and is rethrown as EException.
            return BsonDocument.Parse(json);
        }
        catch (Exception exception)
        {
            throw new EException($"Mongo 命令 JSON 解析失败：{exception.Message}");
        }
    }
}
