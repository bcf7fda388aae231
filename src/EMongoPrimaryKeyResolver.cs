using System.Reflection;
using BribeVik.Framework.Domain.Entities;
using MongoDB.Bson;

namespace BribeVik.Framework.MongoDB;

/// <summary>
/// Mongo 文档主键解析器：把框架的「主键」语义（<c>[Key]</c> / 名为 Id 的属性，即
/// <see cref="EntityHelper.GetPrimaryKeyName"/>）映射到 Mongo 的 <c>_id</c>。
/// <para>
/// 两者制度原本对齐：框架主键与 Mongo <c>_id</c> 都是库内唯一标识。
/// 解析不到主键的类型退化到名为 Id 的属性 —— 这能覆盖快照/轻量类型（它们不继承 <c>Entity</c>，
/// <c>GetPrimaryKeyName</c> 会抛出异常）。
/// </para>
/// </summary>
public static class EMongoPrimaryKeyResolver
{
    /// <summary>解析实体类型的主键属性名，解析不到时退化取名为 Id 的属性。</summary>
    /// <exception cref="EException">既没有标注 <c>[Key]</c> 的属性，也没有名为 Id 的属性。</exception>
    public static string Resolve(Type entityType)
    {
        try
        {
            // Only EException triggers the Id fallback below; any other exception propagates to
            // the caller.
            return EntityHelper.GetPrimaryKeyName(entityType);
        }
        catch (EException)
        {
            // 不是实体（例如快照/轻量类型）：退化到名为 Id 的属性。
            PropertyInfo idProperty = entityType.GetProperty(
                "Id", BindingFlags.Public | BindingFlags.Instance);
            // The lookup is case-sensitive and public-instance only, so a property named "ID" or a
            // non-public Id is not found.
            if (idProperty != null)
            {
                return idProperty.Name;
            }

            throw new EException($"实体「{entityType.FullName}」没有可用的主键：既没有标注 [Key] 的属性，也没有名为 Id 的属性。Mongo 文档必须有主键（_id），请在主键属性上标注 [Key]。");
        }
    }

    /// <summary>读取实体上主键属性的当前值（可能是 Guid / string / 整数）。</summary>
    public static object GetValue(object entity, string primaryKeyName)
    {
        // Looked up on the runtime type, public properties only. A missing property yields null
        // rather than throwing.
        PropertyInfo primaryKeyProperty = entity.GetType().GetProperty(primaryKeyName);
        return primaryKeyProperty?.GetValue(entity);
    }

    /// <summary>
    /// 插入前补主键：仅当实体主键为默认值（Guid 空 / 整数 0 / null / 空串）时赋一个新值，
    /// 避免把自增的关系键、或代码自收号的固化 id 误覆盖。
    /// </summary>
    public static void EnsureValue(object entity, string primaryKeyName)
    {
        PropertyInfo primaryKeyProperty = entity.GetType().GetProperty(primaryKeyName);
        // A missing or read-only key is left untouched without error; the caller must supply the
        // value.
        if (primaryKeyProperty == null || !primaryKeyProperty.CanWrite)
        {
            return;
        }

        object currentValue = primaryKeyProperty.GetValue(entity);
        // Any non-default value, including one assigned by the caller, is kept as is.
        if (!EntityHelper.IsDefaultPrimaryKeyValue(currentValue))
        {
            return;
        }

        // An exact type match, so Guid? and numeric keys are not filled here.
        if (primaryKeyProperty.PropertyType == typeof(Guid))
        {
            primaryKeyProperty.SetValue(entity, Guid.NewGuid());
        }
        else if (primaryKeyProperty.PropertyType == typeof(string))
        {
            // 与 Mongo 自生 _id 同形：24 位十六进制 ObjectId 字符串。
            primaryKeyProperty.SetValue(entity, ObjectId.GenerateNewId().ToString());
        }
        // 整数主键（长整型自增 Id）交由数据库 / 调用方赋值，框架不猜测。
    }
}
