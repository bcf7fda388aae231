// Stand-in for the framework core: the entity base class and its key rules.
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace BribeVik.Framework.Domain.Entities;

/// <summary>实体基类：继承它的类即框架口径的实体。</summary>
public abstract class Entity
{
}

/// <summary>实体辅助方法。</summary>
public static class EntityHelper
{
    /// <summary>是否实体类型。</summary>
    public static bool IsEntity(Type type)
    {
        return typeof(Entity).IsAssignableFrom(type);
    }

    /// <summary>主键属性名：标了 [Key] 的属性，否则名为 Id 的属性。</summary>
    /// <exception cref="EException">不是实体，或两者都没有。</exception>
    public static string GetPrimaryKeyName(Type type)
    {
        if (!IsEntity(type))
        {
            throw new EException($"类型「{type.FullName}」不是实体。");
        }

        PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        PropertyInfo key = properties.FirstOrDefault(property => property.IsDefined(typeof(KeyAttribute), true))
                           ?? properties.FirstOrDefault(property => property.Name == "Id");
        if (key == null)
        {
            throw new EException($"实体「{type.FullName}」没有主键：既没有 [Key] 属性，也没有 Id 属性。");
        }

        return key.Name;
    }

    /// <summary>主键值是否为默认值：null、空串或值类型的默认值（如 Guid.Empty、0）。</summary>
    public static bool IsDefaultPrimaryKeyValue(object value)
    {
        if (value == null || value as string == string.Empty)
        {
            return true;
        }

        Type type = value.GetType();
        return type.IsValueType && value.Equals(Activator.CreateInstance(type));
    }
}
