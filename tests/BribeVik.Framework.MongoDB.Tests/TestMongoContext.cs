using BribeVik.Framework.MongoDB.Tests.Models;

// The tests share static settings and the stand-in's data, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BribeVik.Framework.MongoDB.Tests;

/// <summary>The one top-level context: the module discovers it in every startup test.</summary>
[EMongoEntityNamespace("BribeVik.Framework.MongoDB.Tests.Models")]
public class TestMongoContext : EMongoDbContext
{
    public TestMongoContext()
    {
    }

    public TestMongoContext(string connectionStringName)
        : base(connectionStringName)
    {
    }

    protected override void OnConfiguringIndexes(EMongoIndexBuilder builder)
    {
        builder.On<Order>(x => x.Tag, x => x.Amount, x => x.Tag);
        builder.On<Order>(true, x => x.Number);
        builder.On<Order>(x => x.Ship.City);
    }
}
