/*
 * Entity keyed by the string Code marked [Key]. Code is stored as _id, not as its own field.
 */
using System.ComponentModel.DataAnnotations;
using BribeVik.Framework.Domain.Entities;

namespace BribeVik.Framework.MongoDB.Tests.Models.Sub;

public class Product : Entity
{
    [Key]
    public string Code { get; set; }

    public string Name { get; set; }
}
