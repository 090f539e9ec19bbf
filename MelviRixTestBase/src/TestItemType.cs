using System;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// The node types of the project tree's items that 033 (DBTest) tells apart: the same values as
    /// NodeType, as stored in the node table.
    /// </summary>
    public enum TestItemType : Int64
    {
        Project = NodeType.Project,
        Test = NodeType.Test
    }
}
