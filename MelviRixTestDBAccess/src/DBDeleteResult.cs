/*
 * Declares the int-backed result codes a delete operation can report: finished, stopped or error.
 */
using System.Data.Objects.SqlClient;
using System.Data.Objects;
using MelviRix.Test.Base;
using MelviRix.Test.Condition;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// 删除操作的结果
    /// </summary>
    public enum DBDeleteResult : int
    {
        Finished = 0,
        Stopped = 1,
        Error = 2,
    }
}
