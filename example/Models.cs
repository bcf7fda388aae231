/*
 * Entity types for the example: Customer is keyed by its Guid Id property, and Product is keyed by
 * the string Sku marked [Key] and stored in the products collection.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BribeVik.Framework.Domain.Entities;

namespace BribeVik.Framework.MongoDB.Example.Models;

/// <summary>客户：Guid 主键，插入时由仓储补值。</summary>
public class Customer : Entity
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string City { get; set; }
}

/// <summary>商品：集合名来自 [Table]，主键是标了 [Key] 的字符串。</summary>
[Table("products")]
public class Product : Entity
{
    [Key]
    public string Sku { get; set; }

    public string Name { get; set; }

    public int Price { get; set; }
}
