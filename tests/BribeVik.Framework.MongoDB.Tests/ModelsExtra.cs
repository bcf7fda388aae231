/*
 * Entity with an int Id, whose 0 key EnsureValue leaves unfilled.
 */
using BribeVik.Framework.Domain.Entities;

namespace BribeVik.Framework.MongoDB.Tests.ModelsExtra;

public class Extra : Entity
{
    public int Id { get; set; }
}
