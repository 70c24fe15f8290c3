#nullable enable

namespace CodeRewriter
{
    internal sealed partial class Optimizer : BaseScriptChanger
    {
    }
}
