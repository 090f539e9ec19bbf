using System;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Data.EntityClient;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    public partial class ConfigdataEntities : ObjectContext
    {
        #region Constructors
    
        /// <summary>
        /// Initializes a new ConfigdataEntities object using the connection string found in the 'ConfigdataEntities' section of the application configuration file.
        /// </summary>
        public ConfigdataEntities() : base("name=ConfigdataEntities", "ConfigdataEntities")
        {
            this.ContextOptions.LazyLoadingEnabled = true;
            OnContextCreated();
        }

        /// <summary>
        /// Initialize a new ConfigdataEntities object.
        /// </summary>
        public ConfigdataEntities(string connectionString) : base(connectionString, "ConfigdataEntities")
        {
            this.ContextOptions.LazyLoadingEnabled = true;
            OnContextCreated();
        }

        /// <summary>
        /// Initialize a new ConfigdataEntities object.
        /// </summary>
        public ConfigdataEntities(EntityConnection connection) : base(connection, "ConfigdataEntities")
        {
            this.ContextOptions.LazyLoadingEnabled = true;
            OnContextCreated();
        }

        #endregion

        #region Partial Methods
    
        partial void OnContextCreated();
    
        #endregion

        #region ObjectSet Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBBench> TBBench
        {
            get { return _TBBench  ?? (_TBBench = CreateObjectSet<TBBench>("TBBench")); }
        }
        private ObjectSet<TBBench> _TBBench;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBChannel> TBChannel
        {
            get { return _TBChannel  ?? (_TBChannel = CreateObjectSet<TBChannel>("TBChannel")); }
        }
        private ObjectSet<TBChannel> _TBChannel;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBCondition> TBCondition
        {
            get { return _TBCondition  ?? (_TBCondition = CreateObjectSet<TBCondition>("TBCondition")); }
        }
        private ObjectSet<TBCondition> _TBCondition;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBDevice> TBDevice
        {
            get { return _TBDevice  ?? (_TBDevice = CreateObjectSet<TBDevice>("TBDevice")); }
        }
        private ObjectSet<TBDevice> _TBDevice;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBDirectory> TBDirectory
        {
            get { return _TBDirectory  ?? (_TBDirectory = CreateObjectSet<TBDirectory>("TBDirectory")); }
        }
        private ObjectSet<TBDirectory> _TBDirectory;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBNode> TBNode
        {
            get { return _TBNode  ?? (_TBNode = CreateObjectSet<TBNode>("TBNode")); }
        }
        private ObjectSet<TBNode> _TBNode;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBPermit> TBPermit
        {
            get { return _TBPermit  ?? (_TBPermit = CreateObjectSet<TBPermit>("TBPermit")); }
        }
        private ObjectSet<TBPermit> _TBPermit;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBRole> TBRole
        {
            get { return _TBRole  ?? (_TBRole = CreateObjectSet<TBRole>("TBRole")); }
        }
        private ObjectSet<TBRole> _TBRole;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBRolePermit> TBRolePermit
        {
            get { return _TBRolePermit  ?? (_TBRolePermit = CreateObjectSet<TBRolePermit>("TBRolePermit")); }
        }
        private ObjectSet<TBRolePermit> _TBRolePermit;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBStringRes> TBStringRes
        {
            get { return _TBStringRes  ?? (_TBStringRes = CreateObjectSet<TBStringRes>("TBStringRes")); }
        }
        private ObjectSet<TBStringRes> _TBStringRes;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBSystemSetting> TBSystemSetting
        {
            get { return _TBSystemSetting  ?? (_TBSystemSetting = CreateObjectSet<TBSystemSetting>("TBSystemSetting")); }
        }
        private ObjectSet<TBSystemSetting> _TBSystemSetting;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBTerminal> TBTerminal
        {
            get { return _TBTerminal  ?? (_TBTerminal = CreateObjectSet<TBTerminal>("TBTerminal")); }
        }
        private ObjectSet<TBTerminal> _TBTerminal;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBTest> TBTest
        {
            get { return _TBTest  ?? (_TBTest = CreateObjectSet<TBTest>("TBTest")); }
        }
        private ObjectSet<TBTest> _TBTest;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBUser> TBUser
        {
            get { return _TBUser  ?? (_TBUser = CreateObjectSet<TBUser>("TBUser")); }
        }
        private ObjectSet<TBUser> _TBUser;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<TBUserRole> TBUserRole
        {
            get { return _TBUserRole  ?? (_TBUserRole = CreateObjectSet<TBUserRole>("TBUserRole")); }
        }
        private ObjectSet<TBUserRole> _TBUserRole;

        #endregion

        #region AddTo Methods
    
        /// <summary>
        /// Deprecated Method for adding a new object to the TBBench EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBBench(TBBench tBBench)
        {
            base.AddObject("TBBench", tBBench);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBChannel EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBChannel(TBChannel tBChannel)
        {
            base.AddObject("TBChannel", tBChannel);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBCondition EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBCondition(TBCondition tBCondition)
        {
            base.AddObject("TBCondition", tBCondition);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBDevice EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBDevice(TBDevice tBDevice)
        {
            base.AddObject("TBDevice", tBDevice);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBDirectory EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBDirectory(TBDirectory tBDirectory)
        {
            base.AddObject("TBDirectory", tBDirectory);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBNode EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBNode(TBNode tBNode)
        {
            base.AddObject("TBNode", tBNode);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBPermit EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBPermit(TBPermit tBPermit)
        {
            base.AddObject("TBPermit", tBPermit);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBRole EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBRole(TBRole tBRole)
        {
            base.AddObject("TBRole", tBRole);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBRolePermit EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBRolePermit(TBRolePermit tBRolePermit)
        {
            base.AddObject("TBRolePermit", tBRolePermit);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBStringRes EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBStringRes(TBStringRes tBStringRes)
        {
            base.AddObject("TBStringRes", tBStringRes);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBSystemSetting EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBSystemSetting(TBSystemSetting tBSystemSetting)
        {
            base.AddObject("TBSystemSetting", tBSystemSetting);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBTerminal EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBTerminal(TBTerminal tBTerminal)
        {
            base.AddObject("TBTerminal", tBTerminal);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBTest EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBTest(TBTest tBTest)
        {
            base.AddObject("TBTest", tBTest);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBUser EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBUser(TBUser tBUser)
        {
            base.AddObject("TBUser", tBUser);
        }

        /// <summary>
        /// Deprecated Method for adding a new object to the TBUserRole EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddToTBUserRole(TBUserRole tBUserRole)
        {
            base.AddObject("TBUserRole", tBUserRole);
        }

        #endregion

    }

    #region Entities
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBBench")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBBench : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBBench object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="nodeId">Initial value of the nodeId property.</param>
        public static TBBench CreateTBBench(global::System.Int64 id, global::System.Int64 nodeId)
        {
            TBBench tBBench = new TBBench();
            tBBench.id = id;
            tBBench.nodeId = nodeId;
            return tBBench;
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
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBChannel")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBChannel : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBChannel object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="deviceId">Initial value of the deviceId property.</param>
        /// <param name="type">Initial value of the type property.</param>
        /// <param name="chNo">Initial value of the chNo property.</param>
        /// <param name="unit">Initial value of the unit property.</param>
        /// <param name="tagNo">Initial value of the tagNo property.</param>
        /// <param name="tagComment">Initial value of the tagComment property.</param>
        /// <param name="decimalPoint">Initial value of the decimalPoint property.</param>
        /// <param name="origMin">Initial value of the origMin property.</param>
        /// <param name="origMax">Initial value of the origMax property.</param>
        /// <param name="min">Initial value of the min property.</param>
        /// <param name="max">Initial value of the max property.</param>
        /// <param name="rangeMin">Initial value of the rangeMin property.</param>
        /// <param name="rangeMax">Initial value of the rangeMax property.</param>
        /// <param name="alarmType01">Initial value of the alarmType01 property.</param>
        /// <param name="alarmValue01">Initial value of the alarmValue01 property.</param>
        /// <param name="alarmType02">Initial value of the alarmType02 property.</param>
        /// <param name="alarmValue02">Initial value of the alarmValue02 property.</param>
        /// <param name="alarmType03">Initial value of the alarmType03 property.</param>
        /// <param name="alarmValue03">Initial value of the alarmValue03 property.</param>
        /// <param name="alarmType04">Initial value of the alarmType04 property.</param>
        /// <param name="alarmValue04">Initial value of the alarmValue04 property.</param>
        public static TBChannel CreateTBChannel(global::System.Int64 id, global::System.Int64 deviceId, global::System.Int64 type, global::System.Int64 chNo, global::System.String unit, global::System.String tagNo, global::System.String tagComment, global::System.Int64 decimalPoint, global::System.Double origMin, global::System.Double origMax, global::System.Double min, global::System.Double max, global::System.Double rangeMin, global::System.Double rangeMax, global::System.Int64 alarmType01, global::System.Double alarmValue01, global::System.Int64 alarmType02, global::System.Double alarmValue02, global::System.Int64 alarmType03, global::System.Double alarmValue03, global::System.Int64 alarmType04, global::System.Double alarmValue04)
        {
            TBChannel tBChannel = new TBChannel();
            tBChannel.id = id;
            tBChannel.deviceId = deviceId;
            tBChannel.type = type;
            tBChannel.chNo = chNo;
            tBChannel.unit = unit;
            tBChannel.tagNo = tagNo;
            tBChannel.tagComment = tagComment;
            tBChannel.decimalPoint = decimalPoint;
            tBChannel.origMin = origMin;
            tBChannel.origMax = origMax;
            tBChannel.min = min;
            tBChannel.max = max;
            tBChannel.rangeMin = rangeMin;
            tBChannel.rangeMax = rangeMax;
            tBChannel.alarmType01 = alarmType01;
            tBChannel.alarmValue01 = alarmValue01;
            tBChannel.alarmType02 = alarmType02;
            tBChannel.alarmValue02 = alarmValue02;
            tBChannel.alarmType03 = alarmType03;
            tBChannel.alarmValue03 = alarmValue03;
            tBChannel.alarmType04 = alarmType04;
            tBChannel.alarmValue04 = alarmValue04;
            return tBChannel;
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
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 deviceId
        {
            get
            {
                return _deviceId;
            }
            set
            {
                OndeviceIdChanging(value);
                ReportPropertyChanging("deviceId");
                _deviceId = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("deviceId");
                OndeviceIdChanged();
            }
        }
        private global::System.Int64 _deviceId;
        partial void OndeviceIdChanging(global::System.Int64 value);
        partial void OndeviceIdChanged();
    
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
        public global::System.Int64 chNo
        {
            get
            {
                return _chNo;
            }
            set
            {
                OnchNoChanging(value);
                ReportPropertyChanging("chNo");
                _chNo = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("chNo");
                OnchNoChanged();
            }
        }
        private global::System.Int64 _chNo;
        partial void OnchNoChanging(global::System.Int64 value);
        partial void OnchNoChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String unit
        {
            get
            {
                return _unit;
            }
            set
            {
                OnunitChanging(value);
                ReportPropertyChanging("unit");
                _unit = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("unit");
                OnunitChanged();
            }
        }
        private global::System.String _unit;
        partial void OnunitChanging(global::System.String value);
        partial void OnunitChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String tagNo
        {
            get
            {
                return _tagNo;
            }
            set
            {
                OntagNoChanging(value);
                ReportPropertyChanging("tagNo");
                _tagNo = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("tagNo");
                OntagNoChanged();
            }
        }
        private global::System.String _tagNo;
        partial void OntagNoChanging(global::System.String value);
        partial void OntagNoChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String tagComment
        {
            get
            {
                return _tagComment;
            }
            set
            {
                OntagCommentChanging(value);
                ReportPropertyChanging("tagComment");
                _tagComment = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("tagComment");
                OntagCommentChanged();
            }
        }
        private global::System.String _tagComment;
        partial void OntagCommentChanging(global::System.String value);
        partial void OntagCommentChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 decimalPoint
        {
            get
            {
                return _decimalPoint;
            }
            set
            {
                OndecimalPointChanging(value);
                ReportPropertyChanging("decimalPoint");
                _decimalPoint = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("decimalPoint");
                OndecimalPointChanged();
            }
        }
        private global::System.Int64 _decimalPoint;
        partial void OndecimalPointChanging(global::System.Int64 value);
        partial void OndecimalPointChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double origMin
        {
            get
            {
                return _origMin;
            }
            set
            {
                OnorigMinChanging(value);
                ReportPropertyChanging("origMin");
                _origMin = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("origMin");
                OnorigMinChanged();
            }
        }
        private global::System.Double _origMin;
        partial void OnorigMinChanging(global::System.Double value);
        partial void OnorigMinChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double origMax
        {
            get
            {
                return _origMax;
            }
            set
            {
                OnorigMaxChanging(value);
                ReportPropertyChanging("origMax");
                _origMax = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("origMax");
                OnorigMaxChanged();
            }
        }
        private global::System.Double _origMax;
        partial void OnorigMaxChanging(global::System.Double value);
        partial void OnorigMaxChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double min
        {
            get
            {
                return _min;
            }
            set
            {
                OnminChanging(value);
                ReportPropertyChanging("min");
                _min = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("min");
                OnminChanged();
            }
        }
        private global::System.Double _min;
        partial void OnminChanging(global::System.Double value);
        partial void OnminChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double max
        {
            get
            {
                return _max;
            }
            set
            {
                OnmaxChanging(value);
                ReportPropertyChanging("max");
                _max = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("max");
                OnmaxChanged();
            }
        }
        private global::System.Double _max;
        partial void OnmaxChanging(global::System.Double value);
        partial void OnmaxChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double rangeMin
        {
            get
            {
                return _rangeMin;
            }
            set
            {
                OnrangeMinChanging(value);
                ReportPropertyChanging("rangeMin");
                _rangeMin = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("rangeMin");
                OnrangeMinChanged();
            }
        }
        private global::System.Double _rangeMin;
        partial void OnrangeMinChanging(global::System.Double value);
        partial void OnrangeMinChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double rangeMax
        {
            get
            {
                return _rangeMax;
            }
            set
            {
                OnrangeMaxChanging(value);
                ReportPropertyChanging("rangeMax");
                _rangeMax = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("rangeMax");
                OnrangeMaxChanged();
            }
        }
        private global::System.Double _rangeMax;
        partial void OnrangeMaxChanging(global::System.Double value);
        partial void OnrangeMaxChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 alarmType01
        {
            get
            {
                return _alarmType01;
            }
            set
            {
                OnalarmType01Changing(value);
                ReportPropertyChanging("alarmType01");
                _alarmType01 = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("alarmType01");
                OnalarmType01Changed();
            }
        }
        private global::System.Int64 _alarmType01;
        partial void OnalarmType01Changing(global::System.Int64 value);
        partial void OnalarmType01Changed();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double alarmValue01
        {
            get
            {
                return _alarmValue01;
            }
            set
            {
                OnalarmValue01Changing(value);
                ReportPropertyChanging("alarmValue01");
                _alarmValue01 = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("alarmValue01");
                OnalarmValue01Changed();
            }
        }
        private global::System.Double _alarmValue01;
        partial void OnalarmValue01Changing(global::System.Double value);
        partial void OnalarmValue01Changed();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 alarmType02
        {
            get
            {
                return _alarmType02;
            }
            set
            {
                OnalarmType02Changing(value);
                ReportPropertyChanging("alarmType02");
                _alarmType02 = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("alarmType02");
                OnalarmType02Changed();
            }
        }
        private global::System.Int64 _alarmType02;
        partial void OnalarmType02Changing(global::System.Int64 value);
        partial void OnalarmType02Changed();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double alarmValue02
        {
            get
            {
                return _alarmValue02;
            }
            set
            {
                OnalarmValue02Changing(value);
                ReportPropertyChanging("alarmValue02");
                _alarmValue02 = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("alarmValue02");
                OnalarmValue02Changed();
            }
        }
        private global::System.Double _alarmValue02;
        partial void OnalarmValue02Changing(global::System.Double value);
        partial void OnalarmValue02Changed();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 alarmType03
        {
            get
            {
                return _alarmType03;
            }
            set
            {
                OnalarmType03Changing(value);
                ReportPropertyChanging("alarmType03");
                _alarmType03 = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("alarmType03");
                OnalarmType03Changed();
            }
        }
        private global::System.Int64 _alarmType03;
        partial void OnalarmType03Changing(global::System.Int64 value);
        partial void OnalarmType03Changed();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double alarmValue03
        {
            get
            {
                return _alarmValue03;
            }
            set
            {
                OnalarmValue03Changing(value);
                ReportPropertyChanging("alarmValue03");
                _alarmValue03 = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("alarmValue03");
                OnalarmValue03Changed();
            }
        }
        private global::System.Double _alarmValue03;
        partial void OnalarmValue03Changing(global::System.Double value);
        partial void OnalarmValue03Changed();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 alarmType04
        {
            get
            {
                return _alarmType04;
            }
            set
            {
                OnalarmType04Changing(value);
                ReportPropertyChanging("alarmType04");
                _alarmType04 = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("alarmType04");
                OnalarmType04Changed();
            }
        }
        private global::System.Int64 _alarmType04;
        partial void OnalarmType04Changing(global::System.Int64 value);
        partial void OnalarmType04Changed();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double alarmValue04
        {
            get
            {
                return _alarmValue04;
            }
            set
            {
                OnalarmValue04Changing(value);
                ReportPropertyChanging("alarmValue04");
                _alarmValue04 = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("alarmValue04");
                OnalarmValue04Changed();
            }
        }
        private global::System.Double _alarmValue04;
        partial void OnalarmValue04Changing(global::System.Double value);
        partial void OnalarmValue04Changed();

        #endregion

    
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBCondition")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class TBCondition : EntityObject
    {
        #region Factory Method
        
        /// <summary>
        /// Create a new TBCondition object.
        /// </summary>
        /// <param name="id">Initial value of the id property.</param>
        /// <param name="type">Initial value of the type property.</param>
        /// <param name="name">Initial value of the name property.</param>
        public static TBCondition CreateTBCondition(global::System.Int64 id, global::System.Int64 type, global::System.String name)
        {
            TBCondition tBCondition = new TBCondition();
            tBCondition.id = id;
            tBCondition.type = type;
            tBCondition.name = name;
            return tBCondition;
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
                _name = StructuralObject.SetValidValue(value, false);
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
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String @ref
        {
            get
            {
                return _ref;
            }
            set
            {
                OnrefChanging(value);
                ReportPropertyChanging("ref");
                _ref = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("ref");
                OnrefChanged();
            }
        }
        private global::System.String _ref;
        partial void OnrefChanging(global::System.String value);
        partial void OnrefChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String description
        {
            get
            {
                return _description;
            }
            set
            {
                OndescriptionChanging(value);
                ReportPropertyChanging("description");
                _description = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("description");
                OndescriptionChanged();
            }
        }
        private global::System.String _description;
        partial void OndescriptionChanging(global::System.String value);
        partial void OndescriptionChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Byte[] condition
        {
            get
            {
                return StructuralObject.GetValidValue(_condition);
            }
            set
            {
                OnconditionChanging(value);
                ReportPropertyChanging("condition");
                _condition = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("condition");
                OnconditionChanged();
            }
        }
        private global::System.Byte[] _condition;
        partial void OnconditionChanging(global::System.Byte[] value);
        partial void OnconditionChanged();

        #endregion

    
    }

    #endregion

    
}
