/*
 * Lists the entity types a Mongo context owns by scanning only the assembly that declares the
 * context type. A type qualifies when it is a public, concrete, non-generic-definition class that
 * EntityHelper.IsEntity accepts. If the context carries EMongoEntityNamespaceAttribute marks, the
 * type must also sit in one of those namespaces or below them. The result is sorted ordinally by
 * full name, so repeated scans return the same order.
 */
using System.Reflection;
using BribeVik.Framework.Domain.Entities;

namespace BribeVik.Framework.MongoDB;

/// <summary>
/// Mongo 实体扫描器：枚举一个 Mongo 数据上下文那把约定命名空间下的全部实体类型，
/// 供仓储启动注册（<see cref="EMongoModule"/>）、索引建立、文档守卫等上层设施共用。
/// <para>
/// 约定命名空间来自上下文类上的 <see cref="EMongoEntityNamespaceAttribute"/>，可标多个 ——
/// 一个固定模板工程常有不止一个实体所在命名空间。
/// 没标特性的上下文退回整张装配件，保证框架自己的测试类型与早期用法继续可用。
/// </para>
/// </summary>
public static class EMongoEntityScanner
{
    /// <summary>
    /// 取上下文的实体类型清单，结果确定（按全名排序），正反向序列化测试可以对齐。
    /// </summary>
    /// <param name="contextType">Mongo 数据上下文类型。</param>
    /// <returns>实体类型清单。</returns>
    public static IReadOnlyList<Type> GetEntityTypes(Type contextType)
    {
        if (contextType == null)
        {
            throw new EException("扫描实体需要上下文类型，收到 null。");
        }

        // Blank namespace values are dropped, so a context whose marks are all blank behaves like
        // an unmarked one and takes every candidate in the assembly.
        List<string> namespaces = contextType
            .GetCustomAttributes<EMongoEntityNamespaceAttribute>(inherit: true)
            .Select(attribute => attribute.Namespace)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

        // Only the context's own assembly is searched; entities defined in referenced assemblies
        // are never found.
        return contextType.Assembly
            .GetTypes()
            .Where(IsEntityCandidate)
            .Where(type => namespaces.Count == 0
                           || namespaces.Any(prefix => IsInNamespace(type, prefix)))
            .OrderBy(type => type.FullName, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>是否候选实体类型：框架口径的实体（<see cref="EntityHelper.IsEntity"/>）、可实例化的具体类，且不是开放泛型。</summary>
    private static bool IsEntityCandidate(Type type)
    {
        return type.IsPublic && type.IsClass && !type.IsAbstract
               && !type.IsGenericTypeDefinition && EntityHelper.IsEntity(type);
    }

    /// <summary>类型命名空间是否落在给定前缀之下（前缀本身也算）；顶级类型（无命名空间）一律不算。</summary>
    private static bool IsInNamespace(Type type, string prefix)
    {
        string ns = type.Namespace;
        if (string.IsNullOrEmpty(ns))
        {
            return false;
        }

        // Requiring a following dot keeps prefix "App.Models" from matching "App.ModelsExtra"
        // while still matching "App.Models.Orders".
        return ns.Equals(prefix, StringComparison.Ordinal)
               || ns.StartsWith(prefix + ".", StringComparison.Ordinal);
    }
}
