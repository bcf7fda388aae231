// Stand-in for the framework core: connection strings from appsettings.json and environment variables.
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace BribeVik.Framework.Config;

/// <summary>一份连接配置。</summary>
public class EConnectionStringSetting
{
    /// <summary>创建连接配置。</summary>
    public EConnectionStringSetting(string name, string connectionString, string database)
    {
        Name = name;
        ConnectionString = connectionString;
        Database = database;
    }

    /// <summary>连接名。</summary>
    public string Name { get; }

    /// <summary>连接串。</summary>
    public string ConnectionString { get; }

    /// <summary>显式库名（可空）。</summary>
    public string Database { get; }

    /// <summary>是否给了连接串。</summary>
    public bool HasConnectionString
    {
        get => !string.IsNullOrWhiteSpace(ConnectionString);
    }
}

/// <summary>读取程序旁的 appsettings.json 与环境变量。</summary>
public static class EConfig
{
    /// <summary>合并后的配置。</summary>
    private static readonly IConfigurationRoot Configuration = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: true)
        .AddEnvironmentVariables()
        .Build();

    /// <summary>
    /// 解析 <c>ConnectionStrings:{name}</c>：可以直接是连接串，也可以是带 ConnectionString 与 Database 的对象。
    /// </summary>
    /// <returns>连接配置；没有该项时为 null。</returns>
    public static EConnectionStringSetting ResolveConnectionString(string name)
    {
        IConfigurationSection section = Configuration.GetSection($"ConnectionStrings:{name}");
        if (!section.Exists())
        {
            return null;
        }

        return section.Value != null
            ? new EConnectionStringSetting(name, section.Value, null)
            : new EConnectionStringSetting(name, section["ConnectionString"], section["Database"]);
    }
}

/// <summary>把上下文绑定到指定连接名。</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class EConnectionStringNameAttribute : Attribute
{
    /// <summary>创建连接名标记。</summary>
    public EConnectionStringNameAttribute(string name)
    {
        Name = name;
    }

    /// <summary>连接名。</summary>
    public string Name { get; }

    /// <summary>取类型（含基类）上标记的连接名；没有标记时为 null。</summary>
    public static string GetName(Type type)
    {
        return type.GetCustomAttribute<EConnectionStringNameAttribute>(true)?.Name;
    }
}

/// <summary>框架设置。</summary>
public static class EAppSetting
{
    /// <summary>Mongo 设置。</summary>
    public static class Mongo
    {
        /// <summary>默认连接名。</summary>
        public static string ConnectionStringName { get; set; } = "Mongo";

        /// <summary>单机实例是否以警告级别报告。</summary>
        public static bool WarnOnStandalone { get; set; } = true;

        /// <summary>启动时是否建立声明的索引。</summary>
        public static bool EnsureIndexesOnStart { get; set; } = true;
    }
}
