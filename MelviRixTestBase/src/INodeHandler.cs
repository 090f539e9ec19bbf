using System;
using System.Collections.Generic;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// Handles one node type. CopyNode yields clonedNode, which PasteNode takes back and which
    /// CanDoAction can check through its optional cloneNode. AddNode and PasteNode return the new
    /// ID through an out parameter and report success separately. GetSubNodeType and
    /// GetSubFolderType give the child kinds that GetSubNodes and GetSubFolderNodes list.
    /// ExportNode and ImportToNode are both given the server data folder to work in.
    /// </summary>
    public interface INodeHandler
    {
        /// <summary>
        /// 获得当前节点类型
        /// </summary>
        /// <returns></returns>
        Int64 GetNodeType();
        /// <summary>
        /// 获取节点的图标, URI
        /// </summary>
        /// <returns></returns>
        String GetNodeImageUri();
        /// <summary>
        /// 获得节点
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Node GetNode(Int64 id);
        /// <summary>
        /// 增加节点
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        Boolean AddNode(Node node, out Int64 id);
        /// <summary>
        /// 删除节点
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Boolean DeleteNode(Int64 id);
        /// <summary>
        /// 下面节点的类型
        /// </summary>
        /// <returns></returns>
        Int64 GetSubNodeType();
        /// <summary>
        /// 生成下级节点的时候, 默认节点的名字
        /// 处理通过类型获得名称
        /// </summary>
        /// <returns></returns>
        String GetSubNodeDefaultName();
        /// <summary>
        /// 获得该节点下面的子节点
        /// </summary>
        /// <param name="id">为节点的ID</param>
        /// <returns></returns>
        List<Node> GetSubNodes(Int64 id);
        /// <summary>
        /// 下面节点的类型
        /// </summary>
        /// <returns></returns>
        Int64 GetSubFolderType();
        /// <summary>
        /// 获得该节点下面的子节点
        /// </summary>
        /// <param name="id">为节点的ID</param>
        /// <returns></returns>
        List<Node> GetSubFolderNodes(Int64 id, Int64 type);
        /// <summary>
        /// 判断某一个目标动作是不是可以进行
        /// </summary>
        /// <param name="node">目标节点</param>
        /// <param name="action">动作类型</param>
        /// <returns></returns>
        Boolean CanDoAction(Node node, NodeActionType action, Node cloneNode = null);
        /// <summary>
        /// 复制该节点
        /// </summary>
        /// <param name="id">节点ID</param>
        /// <returns></returns>
        Boolean CopyNode(Int64 id, out Node clonedNode);

        /// <summary>
        /// 粘贴新的节点
        /// id是属于目标节点的, 即如果是兄弟还是下级
        /// </summary>
        /// <param name="clonedNode"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        Boolean PasteNode(Node clonedNode, out Int64 id);
        /// <summary>
        /// 导出指定节点数据
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        Boolean ExportNode(Node node, String serverDataFolder);
        /// <summary>
        /// 将数据导入到某一节点
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        Boolean ImportToNode(Node node, String serverDataFolder);
    }
}
