// The nine entity types of ConfigdataEntities that the designer file names in its ObjectSets but
// does not declare, written like the designer's own (TBBench, TBChannel, TBCondition). Their columns
// are the ones that DataConvertor and the DB* classes read and write; ConfigdataModel.csdl/.ssdl/.msl
// and ConfigdataSchema.sql describe the same columns.
using System;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Runtime.Serialization;

// Entity Framework v4 loads attribute-mapped entity classes only from an assembly that carries this.
[assembly: EdmSchemaAttribute()]

namespace MelviRix.Test.DBAccess
{
    #region Entities
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBDevice")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBDevice : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBDevice object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="nodeId">Initial value of the nodeId property.</param>
        /// <param name="checkTime">Initial value of the checkTime property.</param>
        /// <param name="validTime">Initial value of the validTime property.</param>
        /// <param name="status">Initial value of the status property.</param>
        public static TBDevice CreateTBDevice(global::System.Int64 id, global::System.Int64 nodeId, global::System.DateTime checkTime, global::System.DateTime validTime, global::System.Int64 status)
        {
            // Only the non-nullable columns are parameters. guid, devType, address, login,
            // serialNo, comment and ext stay null until set. The assignments go through the
            // properties, so they run the same change reporting as later edits.
            TBDevice tBDevice = new TBDevice();
            // The EdmEntityTypeAttribute NamespaceName and Name must match the conceptual model's
            // entity type for the class to be mapped. DataContract with IsReference=true makes
            // serialization keep object identity, so an entity reached twice is written once.
            tBDevice.id = id;
            tBDevice.nodeId = nodeId;
            tBDevice.checkTime = checkTime;
            tBDevice.validTime = validTime;
            tBDevice.status = status;
            return tBDevice;
        }

        #endregion

        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return _id;
            }
            set
            {
                // id is the entity key. The equality check lets code assign the same key again
                // without reporting a change. Entity Framework throws InvalidOperationException
                // when a change to a key property is reported for an entity the context tracks.
                if (_id != value)
                {
                    // The order matters here. The partial hook sees the new value first, and
                    // ReportPropertyChanging lets the tracker record the old value. Then the field
                    // is written, and ReportPropertyChanged marks the property modified.
                    OnidChanging(value);
                    ReportPropertyChanging("id");
                    // The single-argument overload is for non-nullable values and returns the
                    // value unchanged.
                    _id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("id");
                    OnidChanged();
                }
            }
        }
        /// <summary>
        /// Writing the backing field directly skips change reporting, so the context would not save
        /// the new value.
        /// </summary>
        private global::System.Int64 _id;
        /// <summary>
        /// If no other part of the class implements these partial hooks, the compiler removes them
        /// together with their calls.
        /// </summary>
        partial void OnidChanging(global::System.Int64 value);
        partial void OnidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 nodeId
        {
            get
            {
                return _nodeId;
            }
            set
            {
                // Non-key setters do not compare first, so assigning the same value still reports
                // a change and marks nodeId modified.
                OnnodeIdChanging(value);
                ReportPropertyChanging("nodeId");
                _nodeId = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("nodeId");
                OnnodeIdChanged();
            }
        }
        private global::System.Int64 _nodeId;
        partial void OnnodeIdChanging(global::System.Int64 value);
        partial void OnnodeIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String guid
        {
            get
            {
                return _guid;
            }
            set
            {
                OnguidChanging(value);
                ReportPropertyChanging("guid");
                // Passing true allows null, matching IsNullable=true. With false, a null string
                // would be rejected with a ConstraintException.
                _guid = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("guid");
                OnguidChanged();
            }
        }
        private global::System.String _guid;
        partial void OnguidChanging(global::System.String value);
        partial void OnguidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String devType
        {
            get
            {
                return _devType;
            }
            set
            {
                OndevTypeChanging(value);
                ReportPropertyChanging("devType");
                _devType = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("devType");
                OndevTypeChanged();
            }
        }
        private global::System.String _devType;
        partial void OndevTypeChanging(global::System.String value);
        partial void OndevTypeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String address
        {
            get
            {
                return _address;
            }
            set
            {
                OnaddressChanging(value);
                ReportPropertyChanging("address");
                _address = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("address");
                OnaddressChanged();
            }
        }
        private global::System.String _address;
        partial void OnaddressChanging(global::System.String value);
        partial void OnaddressChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Byte[] login
        {
            get
            {
                // For byte arrays GetValidValue returns a copy. Changing the returned array's
                // contents changes neither the entity nor its tracked state, so assign a new array
                // instead.
                return StructuralObject.GetValidValue(_login);
            }
            set
            {
                OnloginChanging(value);
                ReportPropertyChanging("login");
                // login may be null, like the other byte-array columns.
                _login = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("login");
                OnloginChanged();
            }
        }
        private global::System.Byte[] _login;
        partial void OnloginChanging(global::System.Byte[] value);
        partial void OnloginChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String serialNo
        {
            get
            {
                return _serialNo;
            }
            set
            {
                OnserialNoChanging(value);
                ReportPropertyChanging("serialNo");
                _serialNo = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("serialNo");
                OnserialNoChanged();
            }
        }
        private global::System.String _serialNo;
        partial void OnserialNoChanging(global::System.String value);
        partial void OnserialNoChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime checkTime
        {
            get
            {
                return _checkTime;
            }
            set
            {
                OncheckTimeChanging(value);
                ReportPropertyChanging("checkTime");
                // DateTime columns are non-nullable. An entity built without the factory holds
                // DateTime.MinValue here until it is assigned.
                _checkTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("checkTime");
                OncheckTimeChanged();
            }
        }
        private global::System.DateTime _checkTime;
        partial void OncheckTimeChanging(global::System.DateTime value);
        partial void OncheckTimeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime validTime
        {
            get
            {
                return _validTime;
            }
            set
            {
                OnvalidTimeChanging(value);
                ReportPropertyChanging("validTime");
                _validTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("validTime");
                OnvalidTimeChanged();
            }
        }
        private global::System.DateTime _validTime;
        partial void OnvalidTimeChanging(global::System.DateTime value);
        partial void OnvalidTimeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String comment
        {
            get
            {
                return _comment;
            }
            set
            {
                OncommentChanging(value);
                ReportPropertyChanging("comment");
                _comment = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("comment");
                OncommentChanged();
            }
        }
        private global::System.String _comment;
        partial void OncommentChanging(global::System.String value);
        partial void OncommentChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 status
        {
            get
            {
                return _status;
            }
            set
            {
                OnstatusChanging(value);
                ReportPropertyChanging("status");
                // status is a plain Int64, and this class gives its values no meaning.
                _status = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("status");
                OnstatusChanged();
            }
        }
        private global::System.Int64 _status;
        partial void OnstatusChanging(global::System.Int64 value);
        partial void OnstatusChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Byte[] ext
        {
            get
            {
                // Returns a copy, like login, so edits to the returned array are not saved.
                return StructuralObject.GetValidValue(_ext);
            }
            set
            {
                OnextChanging(value);
                ReportPropertyChanging("ext");
                _ext = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("ext");
                OnextChanged();
            }
        }
        private global::System.Byte[] _ext;
        partial void OnextChanging(global::System.Byte[] value);
        partial void OnextChanged();

        #endregion

    
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBDirectory")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBDirectory : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBDirectory object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="nodeId">Initial value of the nodeId property.</param>
        public static TBDirectory CreateTBDirectory(global::System.Int64 id, global::System.Int64 nodeId)
        {
            // Only id and nodeId are required. comment stays null until set.
            TBDirectory tBDirectory = new TBDirectory();
            tBDirectory.id = id;
            tBDirectory.nodeId = nodeId;
            return tBDirectory;
        }

        #endregion

        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return _id;
            }
            set
            {
                // This is the same key guard as on the other entities, so reassigning an unchanged
                // id is allowed on a tracked entity.
                if (_id != value)
                {
                    OnidChanging(value);
                    ReportPropertyChanging("id");
                    _id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("id");
                    OnidChanged();
                }
            }
        }
        private global::System.Int64 _id;
        partial void OnidChanging(global::System.Int64 value);
        partial void OnidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 nodeId
        {
            get
            {
                return _nodeId;
            }
            set
            {
                OnnodeIdChanging(value);
                ReportPropertyChanging("nodeId");
                _nodeId = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("nodeId");
                OnnodeIdChanged();
            }
        }
        private global::System.Int64 _nodeId;
        partial void OnnodeIdChanging(global::System.Int64 value);
        partial void OnnodeIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String comment
        {
            get
            {
                return _comment;
            }
            set
            {
                OncommentChanging(value);
                ReportPropertyChanging("comment");
                _comment = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("comment");
                OncommentChanged();
            }
        }
        private global::System.String _comment;
        partial void OncommentChanging(global::System.String value);
        partial void OncommentChanged();

        #endregion

    
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBNode")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBNode : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBNode object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="type">Initial value of the type property.</param>
        /// <param name="parentId">Initial value of the parentId property.</param>
        /// <param name="parentType">Initial value of the parentType property.</param>
        /// <param name="createTime">Initial value of the createTime property.</param>
        /// <param name="updateTime">Initial value of the updateTime property.</param>
        /// <param name="ownerId">Initial value of the ownerId property.</param>
        /// <param name="orderNo">Initial value of the orderNo property.</param>
        /// <param name="stringId">Initial value of the stringId property.</param>
        public static TBNode CreateTBNode(global::System.Int64 id, global::System.Int64 type, global::System.Int64 parentId, global::System.Int64 parentType, global::System.DateTime createTime, global::System.DateTime updateTime, global::System.Int64 ownerId, global::System.Int64 orderNo, global::System.Int64 stringId)
        {
            // Every column except name and visibility is required. stringId is a plain Int64
            // column, and nothing in this class ties it to TBStringRes.
            TBNode tBNode = new TBNode();
            tBNode.id = id;
            tBNode.type = type;
            tBNode.parentId = parentId;
            tBNode.parentType = parentType;
            tBNode.createTime = createTime;
            tBNode.updateTime = updateTime;
            tBNode.ownerId = ownerId;
            tBNode.orderNo = orderNo;
            tBNode.stringId = stringId;
            return tBNode;
        }

        #endregion

        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return _id;
            }
            set
            {
                // id is the key, so the setter only reports when the value really changes.
                if (_id != value)
                {
                    OnidChanging(value);
                    ReportPropertyChanging("id");
                    _id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("id");
                    OnidChanged();
                }
            }
        }
        private global::System.Int64 _id;
        partial void OnidChanging(global::System.Int64 value);
        partial void OnidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 type
        {
            get
            {
                return _type;
            }
            set
            {
                OntypeChanging(value);
                ReportPropertyChanging("type");
                _type = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("type");
                OntypeChanged();
            }
        }
        private global::System.Int64 _type;
        partial void OntypeChanging(global::System.Int64 value);
        partial void OntypeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 parentId
        {
            get
            {
                return _parentId;
            }
            set
            {
                OnparentIdChanging(value);
                ReportPropertyChanging("parentId");
                _parentId = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("parentId");
                OnparentIdChanged();
            }
        }
        private global::System.Int64 _parentId;
        partial void OnparentIdChanging(global::System.Int64 value);
        partial void OnparentIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 parentType
        {
            get
            {
                return _parentType;
            }
            set
            {
                OnparentTypeChanging(value);
                ReportPropertyChanging("parentType");
                _parentType = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("parentType");
                OnparentTypeChanged();
            }
        }
        private global::System.Int64 _parentType;
        partial void OnparentTypeChanging(global::System.Int64 value);
        partial void OnparentTypeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String name
        {
            get
            {
                return _name;
            }
            set
            {
                OnnameChanging(value);
                ReportPropertyChanging("name");
                // name is nullable, so a node may be saved without one.
                _name = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("name");
                OnnameChanged();
            }
        }
        private global::System.String _name;
        partial void OnnameChanging(global::System.String value);
        partial void OnnameChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime createTime
        {
            get
            {
                return _createTime;
            }
            set
            {
                OncreateTimeChanging(value);
                ReportPropertyChanging("createTime");
                // createTime and updateTime are set independently, and neither setter touches the
                // other.
                _createTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("createTime");
                OncreateTimeChanged();
            }
        }
        private global::System.DateTime _createTime;
        partial void OncreateTimeChanging(global::System.DateTime value);
        partial void OncreateTimeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime updateTime
        {
            get
            {
                return _updateTime;
            }
            set
            {
                OnupdateTimeChanging(value);
                ReportPropertyChanging("updateTime");
                _updateTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("updateTime");
                OnupdateTimeChanged();
            }
        }
        private global::System.DateTime _updateTime;
        partial void OnupdateTimeChanging(global::System.DateTime value);
        partial void OnupdateTimeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 ownerId
        {
            get
            {
                return _ownerId;
            }
            set
            {
                OnownerIdChanging(value);
                ReportPropertyChanging("ownerId");
                _ownerId = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("ownerId");
                OnownerIdChanged();
            }
        }
        private global::System.Int64 _ownerId;
        partial void OnownerIdChanging(global::System.Int64 value);
        partial void OnownerIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 orderNo
        {
            get
            {
                return _orderNo;
            }
            set
            {
                OnorderNoChanging(value);
                ReportPropertyChanging("orderNo");
                _orderNo = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("orderNo");
                OnorderNoChanged();
            }
        }
        private global::System.Int64 _orderNo;
        partial void OnorderNoChanging(global::System.Int64 value);
        partial void OnorderNoChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Byte[] visibility
        {
            get
            {
                // visibility is returned as a copy. Assign a new array to change it.
                return StructuralObject.GetValidValue(_visibility);
            }
            set
            {
                OnvisibilityChanging(value);
                ReportPropertyChanging("visibility");
                _visibility = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("visibility");
                OnvisibilityChanged();
            }
        }
        private global::System.Byte[] _visibility;
        partial void OnvisibilityChanging(global::System.Byte[] value);
        partial void OnvisibilityChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 stringId
        {
            get
            {
                return _stringId;
            }
            set
            {
                OnstringIdChanging(value);
                ReportPropertyChanging("stringId");
                _stringId = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("stringId");
                OnstringIdChanged();
            }
        }
        private global::System.Int64 _stringId;
        partial void OnstringIdChanging(global::System.Int64 value);
        partial void OnstringIdChanged();

        #endregion

    
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBPermit")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBPermit : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBPermit object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        public static TBPermit CreateTBPermit(global::System.Int64 id)
        {
            // Only id is required. PermissionTitle and PermissionConstantName stay null until set.
            TBPermit tBPermit = new TBPermit();
            tBPermit.id = id;
            return tBPermit;
        }

        #endregion

        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return _id;
            }
            set
            {
                // This is the key guard, as on the other entities.
                if (_id != value)
                {
                    OnidChanging(value);
                    ReportPropertyChanging("id");
                    _id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("id");
                    OnidChanged();
                }
            }
        }
        private global::System.Int64 _id;
        partial void OnidChanging(global::System.Int64 value);
        partial void OnidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String PermissionTitle
        {
            get
            {
                return _PermissionTitle;
            }
            set
            {
                OnPermissionTitleChanging(value);
                ReportPropertyChanging("PermissionTitle");
                _PermissionTitle = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("PermissionTitle");
                OnPermissionTitleChanged();
            }
        }
        private global::System.String _PermissionTitle;
        partial void OnPermissionTitleChanging(global::System.String value);
        partial void OnPermissionTitleChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String PermissionConstantName
        {
            get
            {
                return _PermissionConstantName;
            }
            set
            {
                OnPermissionConstantNameChanging(value);
                ReportPropertyChanging("PermissionConstantName");
                _PermissionConstantName = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("PermissionConstantName");
                OnPermissionConstantNameChanged();
            }
        }
        private global::System.String _PermissionConstantName;
        partial void OnPermissionConstantNameChanging(global::System.String value);
        partial void OnPermissionConstantNameChanged();

        #endregion

    
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBRole")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBRole : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBRole object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="nodeId">Initial value of the nodeId property.</param>
        public static TBRole CreateTBRole(global::System.Int64 id, global::System.Int64 nodeId)
        {
            // Only id and nodeId are required, because the class has no other columns.
            TBRole tBRole = new TBRole();
            tBRole.id = id;
            tBRole.nodeId = nodeId;
            return tBRole;
        }

        #endregion

        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return _id;
            }
            set
            {
                // This is the key guard, as on the other entities.
                if (_id != value)
                {
                    OnidChanging(value);
                    ReportPropertyChanging("id");
                    _id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("id");
                    OnidChanged();
                }
            }
        }
        private global::System.Int64 _id;
        partial void OnidChanging(global::System.Int64 value);
        partial void OnidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 nodeId
        {
            get
            {
                return _nodeId;
            }
            set
            {
                OnnodeIdChanging(value);
                ReportPropertyChanging("nodeId");
                _nodeId = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("nodeId");
                OnnodeIdChanged();
            }
        }
        private global::System.Int64 _nodeId;
        partial void OnnodeIdChanging(global::System.Int64 value);
        partial void OnnodeIdChanged();

        #endregion

    
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBRolePermit")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBRolePermit : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBRolePermit object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="roleID">Initial value of the RoleID property.</param>
        /// <param name="permissionID">Initial value of the PermissionID property.</param>
        public static TBRolePermit CreateTBRolePermit(global::System.Int64 id, global::System.Int64 roleID, global::System.Int64 permissionID)
        {
            // RoleID and PermissionID are plain Int64 columns with no navigation properties in
            // this class, so they are not checked against TBRole or TBPermit here.
            TBRolePermit tBRolePermit = new TBRolePermit();
            tBRolePermit.id = id;
            tBRolePermit.RoleID = roleID;
            tBRolePermit.PermissionID = permissionID;
            return tBRolePermit;
        }

        #endregion

        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return _id;
            }
            set
            {
                // This is the key guard, as on the other entities.
                if (_id != value)
                {
                    OnidChanging(value);
                    ReportPropertyChanging("id");
                    _id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("id");
                    OnidChanged();
                }
            }
        }
        private global::System.Int64 _id;
        partial void OnidChanging(global::System.Int64 value);
        partial void OnidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 RoleID
        {
            get
            {
                return _RoleID;
            }
            set
            {
                OnRoleIDChanging(value);
                ReportPropertyChanging("RoleID");
                _RoleID = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("RoleID");
                OnRoleIDChanged();
            }
        }
        private global::System.Int64 _RoleID;
        partial void OnRoleIDChanging(global::System.Int64 value);
        partial void OnRoleIDChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 PermissionID
        {
            get
            {
                return _PermissionID;
            }
            set
            {
                OnPermissionIDChanging(value);
                ReportPropertyChanging("PermissionID");
                _PermissionID = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PermissionID");
                OnPermissionIDChanged();
            }
        }
        private global::System.Int64 _PermissionID;
        partial void OnPermissionIDChanging(global::System.Int64 value);
        partial void OnPermissionIDChanged();

        #endregion

    
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBStringRes")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBStringRes : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBStringRes object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="lcid">Initial value of the lcid property.</param>
        public static TBStringRes CreateTBStringRes(global::System.Int64 id, global::System.Int64 lcid)
        {
            // The key is the pair (id, lcid), so the same id can appear once for each lcid.
            TBStringRes tBStringRes = new TBStringRes();
            tBStringRes.id = id;
            tBStringRes.lcid = lcid;
            return tBStringRes;
        }

        #endregion

        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return _id;
            }
            set
            {
                if (_id != value)
                {
                    OnidChanging(value);
                    ReportPropertyChanging("id");
                    _id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("id");
                    OnidChanged();
                }
            }
        }
        private global::System.Int64 _id;
        partial void OnidChanging(global::System.Int64 value);
        partial void OnidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 lcid
        {
            get
            {
                return _lcid;
            }
            set
            {
                // lcid is part of the key too, so it gets the same equality guard as id.
                if (_lcid != value)
                {
                    OnlcidChanging(value);
                    ReportPropertyChanging("lcid");
                    _lcid = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("lcid");
                    OnlcidChanged();
                }
            }
        }
        private global::System.Int64 _lcid;
        partial void OnlcidChanging(global::System.Int64 value);
        partial void OnlcidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String text
        {
            get
            {
                return _text;
            }
            set
            {
                OntextChanging(value);
                ReportPropertyChanging("text");
                // text may be null, for example for a language with no entry yet.
                _text = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("text");
                OntextChanged();
            }
        }
        private global::System.String _text;
        partial void OntextChanging(global::System.String value);
        partial void OntextChanged();

        #endregion

    
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBSystemSetting")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBSystemSetting : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBSystemSetting object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="identifier">Initial value of the identifier property.</param>
        /// <param name="baseTemp">Initial value of the baseTemp property.</param>
        /// <param name="interval">Initial value of the interval property.</param>
        /// <param name="timeMode">Initial value of the timeMode property.</param>
        public static TBSystemSetting CreateTBSystemSetting(global::System.Int64 id, global::System.Int64 identifier, global::System.Double baseTemp, global::System.Double interval, global::System.Int64 timeMode)
        {
            // All numeric columns are required. baseTemp and interval are doubles, and timeMode is
            // an Int64.
            TBSystemSetting tBSystemSetting = new TBSystemSetting();
            tBSystemSetting.id = id;
            tBSystemSetting.identifier = identifier;
            tBSystemSetting.baseTemp = baseTemp;
            tBSystemSetting.interval = interval;
            tBSystemSetting.timeMode = timeMode;
            return tBSystemSetting;
        }

        #endregion

        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return _id;
            }
            set
            {
                // This is the key guard, as on the other entities.
                if (_id != value)
                {
                    OnidChanging(value);
                    ReportPropertyChanging("id");
                    _id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("id");
                    OnidChanged();
                }
            }
        }
        private global::System.Int64 _id;
        partial void OnidChanging(global::System.Int64 value);
        partial void OnidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 identifier
        {
            get
            {
                return _identifier;
            }
            set
            {
                OnidentifierChanging(value);
                ReportPropertyChanging("identifier");
                _identifier = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("identifier");
                OnidentifierChanged();
            }
        }
        private global::System.Int64 _identifier;
        partial void OnidentifierChanging(global::System.Int64 value);
        partial void OnidentifierChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double baseTemp
        {
            get
            {
                return _baseTemp;
            }
            set
            {
                OnbaseTempChanging(value);
                ReportPropertyChanging("baseTemp");
                // The Double overload returns the value unchanged, so NaN or infinity is stored as
                // given.
                _baseTemp = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("baseTemp");
                OnbaseTempChanged();
            }
        }
        private global::System.Double _baseTemp;
        partial void OnbaseTempChanging(global::System.Double value);
        partial void OnbaseTempChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double interval
        {
            get
            {
                return _interval;
            }
            set
            {
                OnintervalChanging(value);
                ReportPropertyChanging("interval");
                _interval = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("interval");
                OnintervalChanged();
            }
        }
        private global::System.Double _interval;
        partial void OnintervalChanging(global::System.Double value);
        partial void OnintervalChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 timeMode
        {
            get
            {
                return _timeMode;
            }
            set
            {
                OntimeModeChanging(value);
                ReportPropertyChanging("timeMode");
                _timeMode = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("timeMode");
                OntimeModeChanged();
            }
        }
        private global::System.Int64 _timeMode;
        partial void OntimeModeChanging(global::System.Int64 value);
        partial void OntimeModeChanged();

        #endregion

    
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBTerminal")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBTerminal : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBTerminal object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="benchId">Initial value of the benchId property.</param>
        /// <param name="chId">Initial value of the chId property.</param>
        public static TBTerminal CreateTBTerminal(global::System.Int64 id, global::System.Int64 benchId, global::System.Int64 chId)
        {
            // benchId and chId are required. terminalNo and terminalName stay null until set.
            TBTerminal tBTerminal = new TBTerminal();
            tBTerminal.id = id;
            tBTerminal.benchId = benchId;
            tBTerminal.chId = chId;
            return tBTerminal;
        }

        #endregion

        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return _id;
            }
            set
            {
                // This is the key guard, as on the other entities.
                if (_id != value)
                {
                    OnidChanging(value);
                    ReportPropertyChanging("id");
                    _id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("id");
                    OnidChanged();
                }
            }
        }
        private global::System.Int64 _id;
        partial void OnidChanging(global::System.Int64 value);
        partial void OnidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 benchId
        {
            get
            {
                return _benchId;
            }
            set
            {
                OnbenchIdChanging(value);
                ReportPropertyChanging("benchId");
                _benchId = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("benchId");
                OnbenchIdChanged();
            }
        }
        private global::System.Int64 _benchId;
        partial void OnbenchIdChanging(global::System.Int64 value);
        partial void OnbenchIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 chId
        {
            get
            {
                return _chId;
            }
            set
            {
                OnchIdChanging(value);
                ReportPropertyChanging("chId");
                _chId = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("chId");
                OnchIdChanged();
            }
        }
        private global::System.Int64 _chId;
        partial void OnchIdChanging(global::System.Int64 value);
        partial void OnchIdChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String terminalNo
        {
            get
            {
                return _terminalNo;
            }
            set
            {
                OnterminalNoChanging(value);
                ReportPropertyChanging("terminalNo");
                // terminalNo is a string column, so nothing here requires it to be numeric or
                // unique.
                _terminalNo = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("terminalNo");
                OnterminalNoChanged();
            }
        }
        private global::System.String _terminalNo;
        partial void OnterminalNoChanging(global::System.String value);
        partial void OnterminalNoChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String terminalName
        {
            get
            {
                return _terminalName;
            }
            set
            {
                OnterminalNameChanging(value);
                ReportPropertyChanging("terminalName");
                _terminalName = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("terminalName");
                OnterminalNameChanged();
            }
        }
        private global::System.String _terminalName;
        partial void OnterminalNameChanging(global::System.String value);
        partial void OnterminalNameChanged();

        #endregion

    
    }

    #endregion
}
