/*
 * Holds one index declaration as an immutable record: the entity type, the ordered field paths and
 * the unique flag. ToString renders it for startup logs.
 */
namespace BribeVik.Framework.MongoDB;

/// <summary>
/// Mongo 索引声明：一个实体类型上的一条索引（复合的按字段顺序）。
/// </summary>
public sealed class EMongoIndexDefinition
{
    /// <summary>索引所在的实体类型（即所在集合对应的实体）。</summary>
    public Type EntityType { get; }

    /// <summary>构成索引的字段名（CLR 属性名或嵌套的点分路径，即文档字段名），按建索引顺序排列。</summary>
    public IReadOnlyList<string> FieldNames { get; }

    /// <summary>索引是否唯一（唯一索引同时给出写入去重与查询提示）。</summary>
    public bool Unique { get; }

    /// <summary>
    /// 构造一条索引声明。
    /// </summary>
    /// <param name="entityType">实体类型。</param>
    /// <param name="fieldNames">构成索引的字段名，按建索引顺序。</param>
    /// <param name="unique">是否唯一索引。</param>
    public EMongoIndexDefinition(Type entityType, IReadOnlyList<string> fieldNames, bool unique)
    {
        // The field list is stored as the reference passed in; the builder hands over a list it
        // creates for each declaration.
        EntityType = entityType;
        FieldNames = fieldNames;
        Unique = unique;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // For example User with Name and Email, unique, renders as "User(Name, Email) 唯一".
        return $"{EntityType.Name}({string.Join(", ", FieldNames)}){(Unique ? " 唯一" : string.Empty)}";
    }
}
