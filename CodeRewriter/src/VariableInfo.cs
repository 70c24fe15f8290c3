/*
 * Holds a variable's name and InUpdate flag (false by default); ReceiverText and
 * RefreshAssignmentText stay null until assigned.
 */
namespace CodeRewriter
{
    class VariableInfo
    {
        internal string Name { get; set; }
        internal bool InUpdate { get; set; }
        internal string ReceiverText { get; set; }
        internal string RefreshAssignmentText { get; set; }

        internal VariableInfo(string name, bool inUpdate = false)
        {
            this.Name = name;
            this.InUpdate = inUpdate;
        }
    }
}
