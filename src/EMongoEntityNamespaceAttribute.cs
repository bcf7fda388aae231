namespace BribeVik.Framework.MongoDB;

/// <summary>
/// 固定模板实体的命名空间标记，写在 Mongo 上下文类上（一个上下文可标多个）。
/// <para>
/// 生成器的模板只有一份：小程序仓库是 MSSQL 时它作用于关系库上下文；
/// 应用改绑到 Mongo 上下文后，<strong>框架换这把约定去扫实体</strong>——
/// 模板本身（<c>using … .Data.Models;</c>）一字不改，DDL 与 Mongo 两条路径都吃它。
/// </para>
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class EMongoEntityNamespaceAttribute : Attribute
{
    /// <summary>被识别为实体的命名空间（含）。</summary>
    public string Namespace { get; }

    /// <summary>创建一个实体命名空间标记。</summary>
    /// <param name="namespace">实体所在命名空间。</param>
    public EMongoEntityNamespaceAttribute(string @namespace)
    {
        // Null becomes empty. The scanner drops blank namespaces, so such a marker adds no filter;
        // if it is the only marker, the whole assembly is scanned.
        Namespace = @namespace ?? string.Empty;
    }
}
