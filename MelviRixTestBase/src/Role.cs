/*
 * A Node that also carries a user group's permissions, starting with an empty list so permissions
 * can be added straight away.
 */
using System.Collections.Generic;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 角色节点, 角色节点是一个用户组，用于控制用户的权限
    /// </summary>
    public class Role : Node
    {
        /// <summary>
        /// 角色包含的权限
        /// </summary>
        public List<Permit> Permissions { get; set; }

        public Role()
        {
            Permissions = new List<Permit>();
        }
    }
}
