/*
 * Checks, without a server, how a context settles its connection name and database. The sources
 * tested are an explicit constructor argument, a class attribute and the default name Mongo.
 * Missing configuration must throw EException.
 */
using BribeVik.Framework.Config;

namespace BribeVik.Framework.MongoDB.Tests;

/// <summary>Context construction, which resolves the connection and database without a server.</summary>
public class ContextTests
{
    [EConnectionStringName("Both")]
    public class AttributedContext : EMongoDbContext
    {
    }

    [Fact]
    public void ConnectionNameAndDatabaseResolve()
    {
        // The surrounding spaces in the argument are trimmed away from the stored connection name.
        TestMongoContext named = new TestMongoContext(" FromUrl ");
        AttributedContext attributed = new AttributedContext();
        TestMongoContext plain = new TestMongoContext();

        Assert.Equal(("FromUrl", "url_db"), (named.ConnectionStringName, named.DatabaseName));
        Assert.Equal(("Both", "setting_db"), (attributed.ConnectionStringName, attributed.DatabaseName));
        // With no argument and no attribute, the default connection name Mongo is used.
        Assert.Equal(("Mongo", "tests"), (plain.ConnectionStringName, plain.DatabaseName));
    }

    [Fact]
    public void MissingConnectionOrDatabaseThrows()
    {
        Assert.Throws<EException>(() => new TestMongoContext("Absent"));
        // Both configuration names here must make the constructor throw, not fail later on first
        // use.
        Assert.Throws<EException>(() => new TestMongoContext("NoDatabase"));
    }
}
