/*
 * Keeps a shared list of INodeHandler objects and finds the one for a node type. GetHandler
 * returns the first handler whose GetNodeType equals the type, or null when the list has never
 * been assigned or nothing matches.
 */
using System.Collections.Generic;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 节点处理器工厂类
    /// </summary>
    public class NodeHandlerFactory
    {
        public static List<INodeHandler> NodeHandlerList;
        /// <summary>
        /// 根据节点类型返回对应的节点处理器(INodeHandler)实例对象
        /// </summary>
        /// <param name="type">节点类型编号</param>
        /// <returns></returns>
        public static INodeHandler GetHandler(long type)
        {
            INodeHandler handler = null;
            if (NodeHandlerList != null)
            {
                handler = NodeHandlerList.Find(delegate(INodeHandler n) { return n.GetNodeType() == type; });
            }
            return handler;
        }
    }
}
