using BribeVik.Framework.Config;

namespace BribeVik.Framework.MongoDB.Tests;

/// <summary>Context construction, which resolves the connection and database without a server.</summary>
public class ContextTests
{
    public class NamedContext : EMongoDbContext
    {
        public NamedContext(string connectionStringName)
            : base(connectionStringName)
        {
        }
    }

    [EConnectionStringName("Both")]
    public class AttributedContext : EMongoDbContext
    {
    }

    [Fact]
    public void ConnectionNameAndDatabaseResolve()
    {
        NamedContext named = new NamedContext(" FromUrl ");
        AttributedContext attributed = new AttributedContext();
        TestMongoContext plain = new TestMongoContext();

        Assert.Equal(("FromUrl", "url_db"), (named.ConnectionStringName, named.DatabaseName));
        Assert.Equal(("Both", "setting_db"), (attributed.ConnectionStringName, attributed.DatabaseName));
        Assert.Equal(("Mongo", "tests"), (plain.ConnectionStringName, plain.DatabaseName));
    }

    [Fact]
    public void MissingConnectionOrDatabaseThrows()
    {
        Assert.Throws<EException>(() => new NamedContext("Absent"));
        Assert.Throws<EException>(() => new NamedContext("NoDatabase"));
    }
}
