/*
 * Starts the MongoDB module by hand, as a framework host would. It then resolves two repositories
 * and a ShopContext command executor from the container. Sample customers and products are
 * inserted, listed, grouped with an aggregation pipeline and counted with a raw command. Finally
 * everything in both collections is deleted.
 */
using BribeVik.Framework.Dependency;
using BribeVik.Framework.MongoDB;
using BribeVik.Framework.MongoDB.Example;
using BribeVik.Framework.MongoDB.Example.Models;
using BribeVik.Framework.MongoDB.Repositories;
using BribeVik.Framework.Reflection;
using Castle.Core.Logging;
using MongoDB.Bson;

// The framework host's part: container, type finder and logger, then the module's three phases.
IocManager iocManager = new IocManager();
EMongoModule module = new EMongoModule(new TypeFinder())
{
    IocManager = iocManager,
    Logger = new ConsoleLogger(nameof(EMongoModule), LoggerLevel.Info),
};
// The phases must run in this order. The tests add extra contexts between PreInitialize and
// Initialize, and Initialize is where those registrations take effect.
module.PreInitialize();
module.Initialize();
module.PostInitialize();

IMongoRepository<Customer> customers = iocManager.Resolve<IMongoRepository<Customer>>();
IMongoRepository<Product> products = iocManager.Resolve<IMongoRepository<Product>>();
EMongoCommandExecutor<ShopContext> executor = iocManager.Resolve<EMongoCommandExecutor<ShopContext>>();

// Id is left as Guid.Empty, and Insert fills it with a new Guid before writing, so the Ids printed
// below are set.
customers.Insert(new Customer { Name = "Alice", City = "Hangzhou" });
customers.Insert(new Customer { Name = "Bob", City = "Shanghai" });
customers.Insert(new Customer { Name = "Carol", City = "Hangzhou" });
// Sku is left unset here and is printed after the insert.
products.Insert(new Product { Name = "Green tea", Price = 30 });
products.Insert(new Product { Name = "Oolong", Price = 45 });

foreach (Customer customer in customers.GetAllList())
{
    Console.WriteLine($"Customer {customer.Id}: {customer.Name}, {customer.City}");
}

foreach (Product product in products.GetAllList())
{
    Console.WriteLine($"Product {product.Sku}: {product.Name}, {product.Price}");
}

// Customer has no [Table], so the pipeline runs on the collection named after the type. With the
// three customers above, it yields Hangzhou with 2 and Shanghai with 1, sorted by _id ascending.
List<BsonDocument> perCity = executor.Aggregate<Customer>(
    "[{ $group: { _id: '$City', customers: { $sum: 1 } } }, { $sort: { _id: 1 } }]");
Console.WriteLine($"Customers per city: {perCity.ToJson()}");
// The command names the collection from Product's [Table]. On an empty server, its n is 2.
Console.WriteLine($"count products: {executor.RunCommand("{ count: 'products' }").ToJson()}");

// Remove what the example inserted, so it can run again against the same server.
customers.GetAllList().ForEach(customers.Delete);
// The Delete method group removes each listed entity by its primary key.
products.GetAllList().ForEach(products.Delete);
