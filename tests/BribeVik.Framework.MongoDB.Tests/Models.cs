/*
 * Test entity stored in the orders collection and keyed by its Guid Id. The nested Address lets
 * indexes name the dotted path Ship.City.
 */
using System.ComponentModel.DataAnnotations.Schema;
using BribeVik.Framework.Domain.Entities;

namespace BribeVik.Framework.MongoDB.Tests.Models;

[Table("orders")]
public class Order : Entity
{
    public Guid Id { get; set; }

    public string Tag { get; set; }

    public string Number { get; set; }

    public int Amount { get; set; }

    public Address Ship { get; set; }

    public class Address
    {
        public string City { get; set; }
    }
}
