/*
 * Collects index declarations written as property lambdas, without touching the database. Each On
 * call turns its expressions into field paths, keeps them in the given order and appends one
 * EMongoIndexDefinition to an internal list. The context reads that list through Definitions after
 * its OnConfiguringIndexes override has run.
 */
using System.Linq.Expressions;

namespace BribeVik.Framework.MongoDB;

/// <summary>
/// Mongo 索引声明构建器：在 <see cref="EMongoDbContext.OnConfiguringIndexes(EMongoIndexBuilder)"/> 里
/// 用 <c>x =&gt; x.属性</c> 表达式声明索引——属性名写错即编译报错，不会留下静默缺失的索引。
/// <para>
/// 声明是惰性的：构建器只收集声明，真正的建索引动作由上下文在启动时统一落到库上。
/// </para>
/// </summary>
public sealed class EMongoIndexBuilder
{
    /// <summary>已声明的索引，按声明顺序。</summary>
    private readonly List<EMongoIndexDefinition> _definitions = new List<EMongoIndexDefinition>();

    /// <summary>已声明的索引（只读）。</summary>
    public IReadOnlyList<EMongoIndexDefinition> Definitions { get => _definitions; }

    /// <summary>
    /// 声明一条索引。多个字段按给出的顺序构成复合索引（左前缀原则：索引能服务「查询条件覆盖它的某个左前缀」）。
    /// </summary>
    /// <typeparam name="TEntity">索引所在的实体类型。</typeparam>
    /// <param name="unique">是否唯一索引——唯一索引还能让数据库拒收重复写入（兜并发下固化重试的 id 互撞）。</param>
    /// <param name="fields">索引字段，按声明顺序。</param>
    public void On<TEntity>(bool unique, params Expression<Func<TEntity, object>>[] fields)
    {
        // Repeated fields are dropped and the first position is kept: x => x.A, x => x.B, x => x.A
        // gives [A, B]. An empty field list still appends a definition, one with no field names.
        List<string> fieldNames = new List<string>();
        foreach (Expression<Func<TEntity, object>> field in fields)
        {
            string fieldName = ResolveFieldName(field);
            if (!fieldNames.Contains(fieldName, StringComparer.Ordinal))
            {
                fieldNames.Add(fieldName);
            }
        }

        _definitions.Add(new EMongoIndexDefinition(typeof(TEntity), fieldNames, unique));
    }

    /// <summary>声明一条普通（非唯一）索引，规则见 <see cref="On{TEntity}(bool,Expression{Func{TEntity,object}}[])"/>。</summary>
    public void On<TEntity>(params Expression<Func<TEntity, object>>[] fields)
    {
        // Resolves to the bool overload with unique set to false.
        On(false, fields);
    }

    /// <summary>
    /// 把索引字段表达式解析成属性名（剥掉值类型装箱产生的 <c>Convert</c> 包装；嵌套访问解析为点分路径）。
    /// </summary>
    /// <exception cref="EException">表达式不是简单成员访问（如写了方法调用或常量）。</exception>
    private static string ResolveFieldName<TEntity>(Expression<Func<TEntity, object>> field)
    {
        Expression body = field.Body;
        // A value-type property boxed to object arrives wrapped in Convert (or ConvertChecked);
        // the loop strips every such layer before the member check.
        while (body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } convert)
        {
            body = convert.Operand;
        }

        // A nested access like x.Address.City yields the dotted path "Address.City".
        if (body is MemberExpression member)
        {
            string path = member.Member.Name;
            // The walk stops at the lambda parameter. The path uses CLR member names as written,
            // so any element-name mapping applied by the serializer is not reflected here.
            while (member.Expression is MemberExpression parent)
            {
                member = parent;
                path = member.Member.Name + "." + path;
            }

            return path;
        }

        // Method calls, constants, indexers and the bare parameter all land here.
        throw new EException($"索引字段表达式「{field}」无法解析为属性名 —— 请写成 x =&gt; x.属性名 的形式。");
    }
}
