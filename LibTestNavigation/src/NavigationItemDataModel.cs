/*
 * Builds the tree's view models: each NavigationItemDataModel wraps a Node and keeps its child
 * view models in an observable collection, plus the raw child nodes in a separate list. It raises
 * PropertyChanged for IsExpanded and IsSelected so a bound TreeView follows them. Children load
 * lazily: a shared placeholder child marks an unloaded item, and expanding or selecting that item
 * replaces the placeholder with what LoadChildren produces. Subclasses override LoadChildren to
 * query the test server through TestServiceExecutor and pick a view model type for each node type.
 * UpdateDataModel and ReloadDataModel search depth-first by type and ID or RefID, descending only
 * into children that are already loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MelviRix.Message;
using MelviRix.Test.Base;

namespace MelviRix.Test.Navigation
{
    public class NavigationItemDataModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared placeholder placed in Children so an item shows as expandable before its real
        /// children load; HasDummyChild finds it by reference.
        /// </summary>
        protected static readonly NavigationItemDataModel DummyChild = new NavigationItemDataModel();
        protected readonly ObservableCollection<NavigationItemDataModel> children;
        protected readonly NavigationItemDataModel parent;
        protected bool isExpanded        = false;
        protected bool isSelected        = false;
        protected Node node              = null;
        /// <summary>
        /// Raw nodes fetched by LoadChildren, exposed as ChildNodeList; it stays empty while the
        /// placeholder is in place and can hold nodes that received no tree item.
        /// </summary>
        protected List<Node> childNodes;
        /// <summary>
        /// Locale identifier passed on to server calls that take one.
        /// </summary>
        protected long lcid              = 2052;
 

        #region ======= Property =======
        /// <summary>
        /// Shows DisplayName when it is non-empty and Name otherwise; the setter writes only Name,
        /// so a node that has a DisplayName keeps showing it. The setter needs a non-null node.
        /// </summary>
        public string Name
        {
            get
            {
                string name = "";
                if(node != null)
                {
                    if (node.DisplayName.Length > 0)
                        name = node.DisplayName;
                    else
                        name = node.Name;
                }
                return name;
            }
            set
            {                
                node.Name = value;
            }
        }

        public NodeType ItemNodeType
        {
            get
            {
                // A missing node reports None.
                NodeType type = NodeType.None;
                if (node != null)
                {
                    type = (NodeType)(node.Type);
                }
                return type;
            }
        }

        public NavigationItemDataModel Parent
        {
            get
            {
                return parent;
            }
        }

        public ObservableCollection<NavigationItemDataModel> Children
        {
            get { return children; }
        }

        /// <summary>
        /// True only when the placeholder is the sole child, meaning the real children have not
        /// been loaded yet.
        /// </summary>
        public bool HasDummyChild
        {
            get
            {
                return this.Children.Count == 1 && this.Children[0] == DummyChild;
            }
        }
        
        public Node Node
        {
            get
            {
                return node;
            }
        }

        public List<Node> ChildNodeList
        {
            get
            {
                return childNodes;
            }
        }

        /// <summary>
        /// Setting true also expands every ancestor, because each parent's setter recurses upward.
        /// Any assignment, even false or the current value, loads the children if the placeholder
        /// is still present.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                if (value != isExpanded)
                {
                    isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }

                // Expand all the way up to the root.
                if (isExpanded && parent != null)
                    parent.IsExpanded = true;
                
                // Lazy load the child items, if necessary.
                if (HasDummyChild)
                {
                    Children.Remove(DummyChild);
                    LoadChildren();
                }
            }
        }

        /// <summary>
        /// Unlike IsExpanded, this loads children only when the new value is true.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                if (value != isSelected)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }

                // Lazy load the child items, if necessary.
                if (isSelected && HasDummyChild)
                {
                    Children.Remove(DummyChild);
                    LoadChildren();
                }
            }
        }
        #endregion ======= Property =======

        #region ======= Function =======
        /// <summary>
        /// With lazyLoadChildren the placeholder is added, so children are fetched on the first
        /// expand or select; without it the item has no children until LoadChildren runs.
        /// </summary>
        public NavigationItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052)
        {
            this.node       = node;
            this.childNodes = new List<Node>();

            this.parent     = parent;
            this.children   = new ObservableCollection<NavigationItemDataModel>();

            if (lazyLoadChildren)
                children.Add(DummyChild);

            this.lcid       = lcid;
        }

        /// <summary>
        /// Depth-first: a matching item is optionally reloaded, then expanded (which opens every
        /// ancestor) and selected. Clearing IsSelected first makes the final true a real change, so
        /// PropertyChanged fires even if the item was already selected. A match stops the descent
        /// in that branch, but the parent's loop goes on, so matches in sibling branches are also
        /// selected. Nodes under items that were never loaded are not found.
        /// </summary>
        public virtual void UpdateDataModel(long nodeType, long nodeID, bool reload = false)
        {            
            if (IsMatched(nodeType, nodeID))
            {
                if (reload == true)
                {
                    if (HasDummyChild)
                    {
                        Children.Remove(DummyChild);
                    }
                    LoadChildren();
                }
                
                this.IsSelected = false;
                this.IsExpanded = true;
                this.IsSelected = true;
                return;
            }

            if (this.children != null && this.children.Count > 0)
            {
                foreach (NavigationItemDataModel item in this.children)
                {
                    if (item != DummyChild)
                        item.UpdateDataModel(nodeType, nodeID, reload);
                }
            }
        }

        /// <summary>
        /// Same search as UpdateDataModel, but it only refreshes the matching item's children and
        /// leaves selection and expansion alone.
        /// </summary>
        public virtual void ReloadDataModel(long nodeType, long nodeID)
        {
            if (IsMatched(nodeType, nodeID))
            {
                if (HasDummyChild)
                {
                    Children.Remove(DummyChild);
                }
                LoadChildren();
                return;
            }

            if (this.children != null && this.children.Count > 0)
            {
                foreach (NavigationItemDataModel item in this.children)
                {
                    if (item != DummyChild)
                        item.ReloadDataModel(nodeType, nodeID);
                }
            }
        }

        /// <summary>
        /// Empties both lists, which also drops the placeholder; overrides call this first and then
        /// refill the lists.
        /// </summary>
        protected virtual void LoadChildren()
        {
            childNodes.Clear();
            children.Clear();
        }

        /// <summary>
        /// Type must match and either the ID or the RefID must equal nodeID; for example, type 3
        /// with nodeID 42 matches a type-3 node whose ID or RefID is 42.
        /// </summary>
        protected virtual bool IsMatched(long nodeType, long nodeID)
        {
            return (node != null) && (node.Type == nodeType) && (node.ID == nodeID || node.RefID == nodeID);
        }
        #endregion ======= Function =======

        #region ==== INotifyPropertyChanged ====
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion ==== INotifyPropertyChanged ====
    }

    /// <summary>
    /// Top of the tree, built around a synthetic Root node; it loads eagerly instead of lazily and
    /// starts expanded.
    /// </summary>
    public class RootItemDataModel : NavigationItemDataModel
    {
        public RootItemDataModel(string hostName = "home", bool offlineMode = false, string offlineItemName = "Offline", bool showBenchNode = true, User user = null, long lcid = 2052) 
            : base(null, null, false, lcid)
        {
            // The synthetic node's ID 0 is what LoadChildren sends as the directory parent, and
            // the offline child records it as ParentID.
            node = new Node() { ID = 0, ParentID = -1, Name = hostName, DisplayName = "", Type = (long)NodeType.Root, ParentType = (long)NodeType.None, OwnerID = (long)OwnerType.system};
            this.showBenchNode = showBenchNode;
            this.user = user;
            
            // Offline mode makes no server call and yields a single offline child named
            // offlineItemName.
            if (!offlineMode)
                LoadChildren();
            else
                CreateOfflineChildren(offlineItemName);

            // No placeholder exists here, so expanding triggers no further load.
            IsExpanded = true;
        }

        bool showBenchNode = true;
        User user;
        /// <summary>
        /// Fetches the top-level directories under node.ID and drops the first Bench folder when
        /// showBenchNode is false, plus the first Permit or Search folder when the user lacks the
        /// matching permission; user must be set. Each remaining directory becomes a view model
        /// chosen by type, and a registered NodeHandlerFactory handler takes precedence over the
        /// built-in types. Directories of any other type stay in childNodes but get no tree item. A
        /// failed call or an empty result adds nothing.
        /// </summary>
        protected override void LoadChildren()
        {
            base.LoadChildren();

            // Test Directory에 속하는 List는 Server에 의존된 정보를 가져와야 함
            List<TestDirectory> dirList = null;
            ErrorCode result = MelviRix.TestServer.TestServiceExecutor.Execute((client) =>
                                                             {
                                                                 client.GetDirectoryList(node.ID, out dirList, lcid);
                                                             }
                                                 );
            if (result == ErrorCode.success && dirList != null && dirList.Count > 0)
            {
                if(showBenchNode == false)
                {
                    TestDirectory bench = dirList.Where(b => b.Type == (long)NodeType.BenchFolder).FirstOrDefault();
                    if (bench != null)
                        dirList.Remove(bench);
                }

                if (user.IsPermitted(PermissionType.ManagePermission) == false)
                {
                    TestDirectory acess = dirList.Where(p => p.Type == (long)NodeType.PermitFolder).FirstOrDefault();
                    if (acess != null)
                        dirList.Remove(acess);
                }

                if(user.IsPermitted(PermissionType.SearchData) == false)
                {
                    TestDirectory search = dirList.Where(p => p.Type == (long)NodeType.SearchFolder).FirstOrDefault();
                    if (search != null)
                        dirList.Remove(search);
                }

                // Filled after filtering, so hidden folders are also absent from ChildNodeList.
                childNodes.AddRange(dirList);

                foreach (var d in dirList)
                {
                    if (NodeHandlerFactory.GetHandler(d.Type) != null)
                    {
                        children.Add(new CustomItemDataModel(d, this, true));
                    }
                    else if (d.Type == (long)NodeType.BenchFolder)
                    {
                        children.Add(new BenchesItemDataModel(d, this, true, lcid));
                    }
                    else if (d.Type == (long)NodeType.DeviceFolder)
                    {
                        children.Add(new DevicesItemDataModel(d, this, true, lcid));
                    }
                    else if (d.Type == (long)NodeType.PermitFolder)
                    {
                        children.Add(new AccessItemDataModel(d, user, this, true, lcid));
                    }
                    else if (d.Type == (long)NodeType.SearchFolder)
                    {
                        // Search and offline items are created without the placeholder, so they
                        // never lazy-load.
                        children.Add(new SearchItemDataModel(d, this, false, lcid));
                    }
                    else if (d.Type == (long)NodeType.OfflineData)
                    {
                        // The offline directory is shown through a new TestNode with an offline
                        // ID, parented to the root, that keeps only the directory's names;
                        // childNodes still holds the original directory.
                        Node node = new TestNode() { ID = (long)OfflineTypeID.offlineID + (long)OfflineDataType.unknown, ParentID = this.node.ID, Name = d.Name, DisplayName = d.DisplayName, Type = (long)NodeType.OfflineData, ParentType = this.node.Type, OwnerID = (long)OwnerType.system, CreateTime = DateTime.Now, UpdateTime = DateTime.Now, ClassName = "", InnerName = "" };
                        children.Add(new OfflineItemDataModel(node, this, false, lcid));
                    }
                    else if (d.Type == (long)NodeType.ProjectFolder)
                    {
                        children.Add(new TestManagerItemDataModel(d, this, true, lcid));
                    }
                }
            }
        }

        /// <summary>
        /// Offline counterpart of LoadChildren: clears both lists and adds one offline TestNode to
        /// each.
        /// </summary>
        protected void CreateOfflineChildren(string offlineItemName)
        {
            base.LoadChildren();

            Node node = new TestNode() { ID = (long)OfflineTypeID.offlineID + (long)OfflineDataType.unknown, ParentID = this.node.ID, Name = offlineItemName, DisplayName = "", Type = (long)NodeType.OfflineData, ParentType = this.node.Type, OwnerID = (long)OwnerType.system, CreateTime = DateTime.Now, UpdateTime = DateTime.Now, ClassName = "", InnerName = "" };
            childNodes.Add(node);
            children.Add(new OfflineItemDataModel(node, this, false, 2052));
        }
    }

    /// <summary>
    /// Item for a project folder; all of its server queries are keyed by the node's RefID, not its
    /// ID.
    /// </summary>
    public class TestManagerItemDataModel : NavigationItemDataModel
    {
        public TestManagerItemDataModel(Node node = null, NavigationItemDataModel parent = null, bool lazyLoadChildren = true, long lcid = 2052) 
            : base(node, parent, lazyLoadChildren, lcid)
        {
        }

        /// <summary>
        /// GetSubNodes acts as the gate: if it fails or returns nothing, no children load.
        /// Directories are added first, then projects and tests from GetProjectList, and last any
        /// remaining sub node that has a registered handler. Sub nodes already covered by a
        /// directory or test are removed from nodeList by RefID, so none appears twice.
        /// </summary>
        protected override void LoadChildren()
        {
            base.LoadChildren();

            List<Node> nodeList = null;
            ErrorCode result = MelviRix.TestServer.TestServiceExecutor.Execute((client) =>
                                                      {
                                                          client.GetSubNodes(node.RefID, out nodeList);
                                                      }
                                                 );
            if (result == ErrorCode.success && nodeList != null && nodeList.Count > 0)
            {
                List<TestDirectory> dirList = null;
                result = MelviRix.TestServer.TestServiceExecutor.Execute((client) =>
                                                          {
                                                              client.GetDirectoryList(node.RefID, out dirList, lcid);
                                                          }
                                                         );
                if (result == ErrorCode.success && dirList != null && dirList.Count > 0)
                {
                    childNodes.AddRange(dirList);
                    foreach (var d in dirList)
                    {
                        if (NodeHandlerFactory.GetHandler((long)d.Type) != null)
                        {
                            children.Add(new CustomItemDataModel(d, this, true));
                        }
                        else
                        {
                            // Directories without a custom handler become plain directory items
                            // with lazy loading.
                            children.Add(new DirectoryItemDataModel(d, this, true, lcid));
                        }
                    }
                }

                // Matching is by RefID: a sub node with RefID 5 is dropped if any directory has
                // RefID 5.
                if (dirList != null)
                    nodeList.RemoveAll(delegate(Node n) { return dirList.Exists(dir => dir.RefID == n.RefID); });

                List<TestNode> testList = null;
                // Only an error from GetDirectoryList skips the project query; a successful call
                // with an empty list still lets it run.
                if(result == ErrorCode.success)
                {
                    result = MelviRix.TestServer.TestServiceExecutor.Execute((client) =>
                                                                {
                                                                   client.GetProjectList(node.RefID, out testList);
                                                                }
                                                        );
                    if (result == ErrorCode.success && testList != null && testList.Count > 0)
                    {
                        childNodes.AddRange(testList);
                        foreach (var t in testList)
                        {
                            if (NodeHandlerFactory.GetHandler(t.Type) != null)
                            {
                                children.Add(new CustomItemDataModel(t, this, true));
                            }
                            else if (t.Type == (long)NodeType.Project)
                            {
                                children.Add(new ProjectItemDataModel(t, this, true));
                            }
                            else
                            {
                                // Tests that are not projects are leaves, created without the
                                // placeholder.
                                children.Add(new TestItemDataModel(t, this, false));
                            }
                        }
                    }
                }

                if (testList != null)
                    nodeList.RemoveAll(delegate(Node n) { return testList.Exists(test => test.RefID == n.RefID); });

                // 기본 Type외의 것은 Custom으로 생성하여 user add 가능
                foreach (var mNode in nodeList)
                {
                    // Sub nodes without a handler are skipped and appear in neither Children nor
                    // childNodes.
                    if (NodeHandlerFactory.GetHandler(mNode.Type) != null)
                    {
                        children.Add(new CustomItemDataModel(mNode, this, true));
                        childNodes.Add(mNode);
                    }
                }
            }
        }
    }
}
