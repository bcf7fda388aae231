using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using BribeVik.Framework.Domain.Entities;

namespace BribeVik.Framework.MongoDB;

/// <summary>
/// 实体类型到 Mongo 集合名的解析器：<c>[Table("名字")]</c> 优先；
/// 没有标注就用<strong>类型名本身</strong>作集合名（含大小写）。
/// 这和 EF Core 的映射约定对齐（<c>User</c> → <c>User</c>），避免生成器需要
/// 给每张表都补 <c>[Table]</c> 的样板 diff。
/// 暴露成公共类型，生成代码（仓储基类、物理删除）和运行时共用同一份约定。
/// </summary>
public static class EMongoCollectionNameResolver
{
    /// <summary>取实体类型对应的集合名。</summary>
    public static string Resolve(Type entityType)
    {
        if (entityType == null)
        {
            throw new EException("解析集合名需要实体类型，收到 null。");
        }

        // Passing true lets a [Table] on a base entity class name the collection for its
        // subclasses too.
        TableAttribute table = entityType.GetCustomAttribute<TableAttribute>(true);
        // A [Table] with a blank name counts as absent and falls back to the type name.
        if (!string.IsNullOrWhiteSpace(table?.Name))
        {
            return table.Name;
        }

        // Type.Name carries no namespace, so two entities with the same simple name in different
        // namespaces share one collection. A generic type's name includes its arity suffix, e.g.
        // "Foo`1".
        return entityType.Name;
    }

    /// <summary>取实体类型对应的集合名。</summary>
    public static string Resolve<TEntity>()
    {
        return Resolve(typeof(TEntity));
    }
}
