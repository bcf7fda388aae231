// Stand-in for the framework core: the framework's exception and kernel module.
using BribeVik.Framework.Modules;

namespace BribeVik.Framework;

/// <summary>框架异常：消息即给使用者看的说明。</summary>
public class EException : Exception
{
    /// <summary>以说明文字创建异常。</summary>
    public EException(string message)
        : base(message)
    {
    }
}

/// <summary>内核模块：所有模块的根依赖，本身无事可做。</summary>
public class EKernelModule : EModule
{
}
