/*
 * Example context whose entities are scanned from the Models namespace. It declares a compound
 * ascending index on Customer City then Name, and a unique index on Product Name.
 */
using BribeVik.Framework.MongoDB.Example.Models;

namespace BribeVik.Framework.MongoDB.Example;

/// <summary>示例库：实体取自 Models 命名空间，连接用默认连接名 Mongo。</summary>
[EMongoEntityNamespace("BribeVik.Framework.MongoDB.Example.Models")]
public class ShopContext : EMongoDbContext
{
    /// <inheritdoc />
    protected override void OnConfiguringIndexes(EMongoIndexBuilder builder)
    {
        builder.On<Customer>(x => x.City, x => x.Name);
        // The leading true makes the index unique.
        builder.On<Product>(true, x => x.Name);
    }
}
