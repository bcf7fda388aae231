/*
 * Checks, without a server, the rules for collection names, primary keys, key filling, entity
 * scanning and index declarations. Collection names come from [Table], which subclasses inherit,
 * or else from the type name. Primary keys come from [Key] or else Id. Key filling covers only
 * empty Guid and string keys. Entity types are scanned per context, and index declarations keep
 * their order.
 */
using BribeVik.Framework.MongoDB.Tests.Models;
using BribeVik.Framework.MongoDB.Tests.Models.Sub;
using BribeVik.Framework.MongoDB.Tests.ModelsExtra;

namespace BribeVik.Framework.MongoDB.Tests;

/// <summary>Rules that need no server: collection names, keys, entity scanning, index declarations.</summary>
public class ResolverTests
{
    public class SpecialOrder : Order
    {
    }

    public class Plain
    {
    }

    public class Snapshot
    {
        public Guid Id { get; set; }
    }

    public abstract class UnmarkedContext : EMongoDbContext
    {
    }

    public class BadIndexContext : EMongoDbContext
    {
        protected override void OnConfiguringIndexes(EMongoIndexBuilder builder)
        {
            builder.On<Order>(x => x.Tag.ToUpper());
        }
    }

    [Fact]
    public void CollectionNameComesFromTableOrTypeName()
    {
        Assert.Equal("orders", EMongoCollectionNameResolver.Resolve(typeof(Order)));
        // SpecialOrder has no [Table] of its own but gets orders through Order's attribute.
        Assert.Equal("orders", EMongoCollectionNameResolver.Resolve<SpecialOrder>());
        // This is the Models.Sub Product, which has no [Table], so the plain type name is used.
        Assert.Equal("Product", EMongoCollectionNameResolver.Resolve<Product>());
        Assert.Throws<EException>(() => EMongoCollectionNameResolver.Resolve(null));
    }

    [Fact]
    public void PrimaryKeyComesFromKeyOrId()
    {
        Assert.Equal("Code", EMongoPrimaryKeyResolver.Resolve(typeof(Product)));
        Assert.Equal("Id", EMongoPrimaryKeyResolver.Resolve(typeof(Order)));
        // Snapshot does not derive from Entity, yet its Id is still found as the key.
        Assert.Equal("Id", EMongoPrimaryKeyResolver.Resolve(typeof(Snapshot)));
        // Plain has neither [Key] nor Id, so Resolve throws.
        Assert.Throws<EException>(() => EMongoPrimaryKeyResolver.Resolve(typeof(Plain)));
    }

    [Fact]
    public void EnsureValueFillsOnlyEmptyGuidAndStringKeys()
    {
        Order order = new Order();
        Product empty = new Product { Code = string.Empty };
        Product set = new Product { Code = "P1" };
        Extra extra = new Extra();
        EMongoPrimaryKeyResolver.EnsureValue(order, "Id");
        EMongoPrimaryKeyResolver.EnsureValue(empty, "Code");
        EMongoPrimaryKeyResolver.EnsureValue(set, "Code");
        EMongoPrimaryKeyResolver.EnsureValue(extra, "Id");

        // Guid.Empty is replaced with a new Guid. An empty string gets 24 lowercase hex
        // characters, and a non-empty Code stays P1. An int key of 0 is left as 0, since only Guid
        // and string keys are filled.
        Assert.NotEqual(Guid.Empty, order.Id);
        Assert.Matches("^[0-9a-f]{24}$", empty.Code);
        Assert.Equal("P1", set.Code);
        Assert.Equal(0, extra.Id);
    }

    [Fact]
    public void ScannerKeepsMarkedNamespacesSortedByFullName()
    {
        // The order follows ordinal full names, where Models.Order sorts before
        // Models.Sub.Product. ModelsExtra.Extra is excluded for this context.
        Assert.Equal(new[] { typeof(Order), typeof(Product) }, EMongoEntityScanner.GetEntityTypes(typeof(TestMongoContext)));
        // For the unmarked context, Extra is included and sorts last, because '.' precedes 'E' in
        // Models.Sub versus ModelsExtra. The nested SpecialOrder is still not returned.
        Assert.Equal(new[] { typeof(Order), typeof(Product), typeof(Extra) }, EMongoEntityScanner.GetEntityTypes(typeof(UnmarkedContext)));
        Assert.Throws<EException>(() => EMongoEntityScanner.GetEntityTypes(null));
    }

    [Fact]
    public void IndexesKeepDeclaredOrderAndFieldsOnce()
    {
        IReadOnlyList<EMongoIndexDefinition> definitions = new TestMongoContext().GetIndexDefinitions();

        // The strings show the declared order. The unique flag appears as the 唯一 suffix, and the
        // nested member path is rendered as Ship.City.
        Assert.Equal(new[] { "Order(Tag, Amount)", "Order(Number) 唯一", "Order(Ship.City)" }, definitions.Select(definition => definition.ToString()));
        // A method call such as ToUpper is not a member path, so declaring it as an index key
        // throws EException.
        Assert.Throws<EException>(() => new BadIndexContext().GetIndexDefinitions());
    }
}
