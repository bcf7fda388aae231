/*
 * Each test instance first inserts three Sale documents tagged with a fresh Guid. Aggregations and
 * counts filter on that tag, so rows left by earlier runs are not counted. The tests cover
 * rerunning EnsureIndexes, the unique index, sync and async aggregation, JSON rejected before any
 * server call, and RunCommand results and server errors.
 */
using BribeVik.Framework.Config;
using BribeVik.Framework.MongoDB.Tests.Models;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BribeVik.Framework.MongoDB.Tests;

/// <summary>Index creation and native commands against the stand-in server.</summary>
public class ServerTests
{
    /// <summary>
    /// Sale has no members. It is only a type argument that makes Aggregate target the Sale
    /// collection, while the documents themselves are written as raw BsonDocuments.
    /// </summary>
    public class Sale
    {
    }

    /// <summary>Points at a closed port, so any server call would time out instead of failing parsing.</summary>
    [EConnectionStringName("Closed")]
    public class ClosedContext : EMongoDbContext
    {
    }

    private readonly TestMongoContext _context = new TestMongoContext();

    private readonly EMongoCommandExecutor<TestMongoContext> _executor;

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, which can sit inside the JSON string
    /// literals below unescaped.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N");

    /// <summary>
    /// xUnit builds a new instance for every test, so these three documents are inserted again
    /// before each one.
    /// </summary>
    public ServerTests()
    {
        _executor = new EMongoCommandExecutor<TestMongoContext>(_context);
        _context.Database.GetCollection<BsonDocument>("Sale").InsertMany(new[]
        {
            new BsonDocument { { "Tag", _tag }, { "City", "A" }, { "Amount", 1 } },
            new BsonDocument { { "Tag", _tag }, { "City", "A" }, { "Amount", 2 } },
            new BsonDocument { { "Tag", _tag }, { "City", "B" }, { "Amount", 5 } },
        });
    }

    [Fact]
    public void EnsureIndexesCreatesDeclaredIndexesAgainHarmlessly()
    {
        Assert.Equal(3, _context.EnsureIndexes());
        // The second call returns the same count without error, so re-declaring indexes that
        // already exist is harmless.
        Assert.Equal(3, _context.EnsureIndexes());
        // _id_ comes first, then the declared indexes in declaration order, with the dotted path
        // kept in the name.
        Assert.Equal(new[] { "_id_", "Tag_1_Amount_1", "Number_1", "Ship.City_1" }, ModuleTests.IndexNames(_executor, "orders"));

        string number = Guid.NewGuid().ToString();
        _context.Collection<Order>().InsertOne(new Order { Id = Guid.NewGuid(), Number = number });
        MongoWriteException duplicate = Assert.Throws<MongoWriteException>(
            () => _context.Collection<Order>().InsertOne(new Order { Id = Guid.NewGuid(), Number = number }));
        // The duplicate Number fails with the DuplicateKey category, proving Number_1 was created
        // unique.
        Assert.Equal(ServerErrorCategory.DuplicateKey, duplicate.WriteError.Category);
    }

    [Fact]
    public async Task AggregateSumsGroups()
    {
        // Braces are doubled to escape them in the interpolated string. For this tag, city A sums
        // 1 + 2 = 3 and city B gives 5, and sorting by _id yields [3, 5].
        string pipeline = $"[{{ $match: {{ Tag: '{_tag}' }} }}, {{ $group: {{ _id: '$City', total: {{ $sum: '$Amount' }} }} }}, {{ $sort: {{ _id: 1 }} }}]";

        Assert.Equal(new[] { 3, 5 }, _executor.Aggregate<Sale>(pipeline).Select(row => row["total"].AsInt32));
        Assert.Equal(new[] { 3, 5 }, (await _executor.AggregateAsync<Sale>(pipeline)).Select(row => row["total"].AsInt32));
    }

    [Fact]
    public async Task BadJsonThrowsBeforeAnyServerCall()
    {
        EMongoCommandExecutor<ClosedContext> closed = new EMongoCommandExecutor<ClosedContext>(new ClosedContext());
        // The three inputs are a blank string, truncated JSON and an array whose element is not a
        // document. ClosedContext's server calls would time out, so an immediate EException shows
        // parsing happens first.
        foreach (string pipeline in new[] { " ", "[{ $match: ", "[1]" })
        {
            Assert.Throws<EException>(() => closed.Aggregate<Sale>(pipeline));
            await Assert.ThrowsAsync<EException>(() => closed.AggregateAsync<Sale>(pipeline));
        }

        Assert.Throws<EException>(() => closed.RunCommand(" "));
        // Truncated command text is rejected the same way as a bad pipeline.
        Assert.Throws<EException>(() => closed.RunCommand("{ count: "));
    }

    [Fact]
    public void RunCommandAnswersAndSurfacesServerErrors()
    {
        BsonDocument count = _executor.RunCommand($"{{ count: 'Sale', query: {{ Tag: '{_tag}', City: 'A' }} }}");

        // Only the two city A rows carry this tag, so n is 2.
        Assert.Equal(2, count["n"].ToInt32());
        // The server's rejection surfaces as the driver's MongoCommandException and is not turned
        // into EException.
        Assert.Throws<MongoCommandException>(() => _executor.RunCommand("{ noSuchCommand: 1 }"));
        // The test server reports no transaction support.
        Assert.False(_context.SupportsTransactions);
    }
}
