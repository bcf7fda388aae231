/*
 * Starts the module the way the example host does and checks the results against a running server.
 * Contexts must be registered once, and repositories and executors must resolve. Declared indexes
 * must be built unless turned off. Startup must log and carry on when a connection is unavailable
 * or an index clashes. Start mirrors the example, but runs a configuration hook between
 * PreInitialize and Initialize and sends the log to a stream the test can read.
 */
using System.Text;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.MongoDB.Configuration;
using BribeVik.Framework.MongoDB.Repositories;
using BribeVik.Framework.MongoDB.Tests.Models;
using BribeVik.Framework.MongoDB.Tests.Models.Sub;
using BribeVik.Framework.Reflection;
using Castle.Core.Logging;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BribeVik.Framework.MongoDB.Tests;

/// <summary>The module's startup and repositories, run as the example host runs them.</summary>
public class ModuleTests
{
    /// <summary>
    /// A plain index on Name is created for this type before startup. ClashContext then declares a
    /// unique index on the same key, so building it fails.
    /// </summary>
    public class Clash
    {
        public string Name { get; set; }
    }

    public class Quiet
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Declares an index on Quiet.Name. It is used to show that turning off EnsureIndexesOnStart
    /// skips index creation.
    /// </summary>
    public class QuietContext : EMongoDbContext
    {
        protected override void OnConfiguringIndexes(EMongoIndexBuilder builder)
        {
            builder.On<Quiet>(x => x.Name);
        }
    }

    /// <summary>
    /// This context only has a constructor taking an int, and registering it makes startup throw
    /// EException.
    /// </summary>
    public class BadContext : EMongoDbContext
    {
        public BadContext(int port)
        {
        }
    }

    public class ClashContext : EMongoDbContext
    {
        protected override void OnConfiguringIndexes(EMongoIndexBuilder builder)
        {
            builder.On<Clash>(true, x => x.Name);
        }
    }

    /// <summary>
    /// Stream.Null discards the log, and a MemoryStream lets a test search it. Contexts added
    /// through configure are picked up by Initialize.
    /// </summary>
    private static IIocManager Start(Stream log, Action<IEMongoConfiguration> configure = null)
    {
        IocManager iocManager = new IocManager();
        EMongoModule module = new EMongoModule(new TypeFinder())
        {
            IocManager = iocManager,
            Logger = new StreamLogger("test", log),
        };
        module.PreInitialize();
        configure?.Invoke(iocManager.Resolve<IEMongoConfiguration>());
        module.Initialize();
        module.PostInitialize();
        return iocManager;
    }

    /// <summary>
    /// The collection name is spliced into the command text. Only the cursor's first batch is read.
    /// </summary>
    internal static string[] IndexNames(EMongoCommandExecutor<TestMongoContext> executor, string collection)
    {
        BsonDocument indexes = executor.RunCommand($"{{ listIndexes: '{collection}' }}");
        return indexes["cursor"]["firstBatch"].AsBsonArray.Select(index => index["name"].AsString).ToArray();
    }

    [Fact]
    public void StartupRegistersContextsRepositoriesAndExecutor()
    {
        // Discovery finds the same context again; the name given in PreInitialize is kept.
        IIocManager iocManager = Start(Stream.Null, configuration => configuration.AddContext(typeof(TestMongoContext), "Both"));

        // Single proves discovery and AddContext together yield one registration of the context,
        // not two.
        Assert.Equal("Both", Assert.Single(iocManager.IocContainer.ResolveAll<TestMongoContext>()).ConnectionStringName);
        Assert.NotNull(iocManager.Resolve<IMongoRepository<Product>>());
        // Number_1 is the unique index on Order.Number, built at startup in the orders collection
        // taken from [Table].
        Assert.Contains("Number_1", IndexNames(iocManager.Resolve<EMongoCommandExecutor<TestMongoContext>>(), "orders"));
        Assert.Throws<EException>(() => Start(Stream.Null, configuration => configuration.AddContext(typeof(BadContext))));
    }

    [Fact]
    public void StartupGoesOnWhenDatabaseOrIndexFails()
    {
        // This plain ascending index exists before startup, so ClashContext's unique index on the
        // same key conflicts with it.
        new TestMongoContext().Collection<Clash>().Indexes.CreateOne(
            new CreateIndexModel<Clash>(Builders<Clash>.IndexKeys.Ascending(x => x.Name)));
        MemoryStream log = new MemoryStream();

        Start(log, configuration =>
        {
            configuration.AddContext(typeof(ServerTests.ClosedContext));
            configuration.AddContext(typeof(ClashContext));
        });

        // The assertions match the Chinese log text, so rewording those messages breaks this test.
        string text = Encoding.UTF8.GetString(log.ToArray());
        Assert.Contains("Mongo 连接「Closed」当前不可用", text);
        // Reaching this line proves startup went on past both the unavailable connection and the
        // failed index.
        Assert.Contains("Mongo 上下文「ClashContext」建索引失败", text);
    }

    [Fact]
    public void EnsureIndexesOnStartFalseMakesNoIndex()
    {
        TestMongoContext context = new TestMongoContext();
        // The insert creates the Quiet collection, so listIndexes has a collection to report on.
        context.Collection<Quiet>().InsertOne(new Quiet { Name = "quiet" });
        // This is a global static setting, so it is restored in finally and later tests still
        // build indexes.
        EAppSetting.Mongo.EnsureIndexesOnStart = false;
        try
        {
            IIocManager iocManager = Start(Stream.Null, configuration => configuration.AddContext(typeof(QuietContext)));
            // QuietContext has no attribute and uses the default connection, as TestMongoContext
            // does. That is why the TestMongoContext executor can list Quiet's indexes, which hold
            // only _id_.
            Assert.Equal(new[] { "_id_" }, IndexNames(iocManager.Resolve<EMongoCommandExecutor<TestMongoContext>>(), "Quiet"));
        }
        finally
        {
            EAppSetting.Mongo.EnsureIndexesOnStart = true;
        }
    }

    [Fact]
    public void RepositoryInsertsGetsUpdatesAndDeletes()
    {
        IIocManager iocManager = Start(Stream.Null);
        IMongoRepository<Order> orders = iocManager.Resolve<IMongoRepository<Order>>();
        IMongoRepository<Product> products = iocManager.Resolve<IMongoRepository<Product>>();

        // Each Number is a fresh Guid string, because Order.Number has a unique index. Id is left
        // empty for Insert to fill.
        Order first = orders.Insert(new Order { Number = Guid.NewGuid().ToString(), Amount = 1 });
        Order second = orders.Insert(new Order { Number = Guid.NewGuid().ToString(), Amount = 2 });
        Assert.NotEqual(Guid.Empty, first.Id);
        Assert.Equal(2, orders.Get(second.Id).Amount);
        Assert.Contains(orders.GetAllList(), order => order.Id == first.Id);
        first.Amount = 10;
        orders.Update(first);
        Assert.Equal(10, orders.Get(first.Id).Amount);
        orders.Delete(first);
        Assert.Null(orders.Get(first.Id));
        // Deleting first must leave second in place: Delete matches one key only.
        Assert.NotNull(orders.Get(second.Id));

        // Code is set here, so EnsureValue keeps it as given.
        Product product = products.Insert(new Product { Code = "P-" + Guid.NewGuid(), Name = "Tea" });
        Assert.Equal("Tea", products.Get(product.Code).Name);
        BsonDocument stored = iocManager.Resolve<TestMongoContext>().Database.GetCollection<BsonDocument>("Product")
            .Find(new BsonDocument("_id", product.Code)).Single();
        // The stored document holds only _id and Name, which shows Code is mapped to _id and not
        // written again.
        Assert.Equal(new[] { "_id", "Name" }, stored.Names);
    }
}
