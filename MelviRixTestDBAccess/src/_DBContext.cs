/*
 * Defines three Entity Framework entity classes, TBTest, TBUser and TBUserRole, bound by
 * attributes to entity types of the MelviRix.Test.DBAccess model. Each class offers a static
 * factory that fills only its non-nullable properties and leaves nullable strings and byte arrays
 * null. Every property setter wraps its field write between ReportPropertyChanging and
 * ReportPropertyChanged, so the change tracking inherited from EntityObject sees each assignment.
 * Only the id key setters skip that pair when the value is unchanged. DataMember on every property
 * and Serializable on every class let the entities go through DataContractSerializer and binary
 * serialization.
 */
namespace MelviRix.Test.DBAccess
{
    using System;
    using System.Data.Objects;
    using System.Data.Objects.DataClasses;
    using System.Data.EntityClient;
    using System.Xml.Serialization;
    using System.Runtime.Serialization;

    #region 实体类

    /// <summary>
    /// Binds this class to the TBTest entity type of the MelviRix.Test.DBAccess model.
    /// NamespaceName and Name must keep matching the model, or Entity Framework cannot map the
    /// class. IsReference=true makes DataContractSerializer write a shared instance once and refer
    /// back to it, instead of copying it at every reference.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBTest")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class TBTest : EntityObject
    {
        #region 工厂方法
    
        /// <summary>
        /// 创建一个新的 TBTest 对象。
        /// </summary>
        /// <param name="id">id 属性的初始值。</param>
        /// <param name="nodeId">nodeId 属性的初始值。</param>
        /// <param name="status">status 属性的初始值。</param>
        /// <param name="startTime">startTime 属性的初始值。</param>
        /// <param name="endTime">endTime 属性的初始值。</param>
        /// <param name="interval">interval 属性的初始值。</param>
        /// <param name="sampleDate">sampleDate 属性的初始值。</param>
        /// <param name="productDate">productDate 属性的初始值。</param>
        /// <param name="sampleGotDate">sampleGotDate 属性的初始值。</param>
        public static TBTest CreateTBTest(global::System.Int64 id, global::System.Int64 nodeId, global::System.Int64 status, global::System.DateTime startTime, global::System.DateTime endTime, global::System.Double interval, global::System.DateTime sampleDate, global::System.DateTime productDate, global::System.DateTime sampleGotDate)
        {
            // Starts from a default instance and assigns through the public setters, so the same
            // change reporting runs as for any later assignment. Every nullable string and byte
            // array property is left null, for example category and groups stay null after
            // CreateTBTest(1, 2, 0, ...).
            TBTest tBTest = new TBTest();
            // A new instance has _id equal to 0, so passing id 0 hits the equality guard in the id
            // setter and no change is reported for the key.
            tBTest.id = id;
            tBTest.nodeId = nodeId;
            tBTest.status = status;
            tBTest.startTime = startTime;
            tBTest.endTime = endTime;
            tBTest.interval = interval;
            tBTest.sampleDate = sampleDate;
            tBTest.productDate = productDate;
            // The returned object is not attached to any ObjectContext here; the caller decides
            // whether to add it.
            tBTest.sampleGotDate = sampleGotDate;
            return tBTest;
        }

        #endregion
        #region 基元属性
    
        /// <summary>
        /// EntityKeyProperty=true makes id the entity key that identifies a TBTest row in the
        /// change tracker; IsNullable must agree with the model, which declares the key as
        /// required.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return this._id;
            }
            set
            {
                // On an entity attached to an ObjectContext, EF rejects a reported change to a key
                // property, so assigning the value it already holds must stay silent; with _id 5,
                // setting 5 does nothing while setting 6 reports a change.
                if (this._id != value)
                {
                    // The tracker expects Changing before the field write and Changed after it,
                    // with the same property name in both calls; the name must be exactly "id" or
                    // the pair does not match the mapped property.
                    this.ReportPropertyChanging("id");
                    // The one-argument SetValidValue overload is used for value types, which
                    // cannot be null and need no nullability check.
                    this._id = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("id");
                }
            }
        }
        /// <summary>
        /// Backing field written by the setter; with Serializable on the class, binary
        /// serialization stores these fields directly and skips the setters.
        /// </summary>
        private global::System.Int64 _id;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 nodeId
        {
            get
            {
                return this._nodeId;
            }
            set
            {
                // Unlike id, nodeId reports a change on every assignment, even when the new value
                // equals the current one.
                this.ReportPropertyChanging("nodeId");
                this._nodeId = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("nodeId");
            }
        }
        private global::System.Int64 _nodeId;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 status
        {
            get
            {
                return this._status;
            }
            set
            {
                this.ReportPropertyChanging("status");
                this._status = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("status");
            }
        }
        private global::System.Int64 _status;
    
        /// <summary>
        /// IsNullable=true marks category as an optional column, so the factory neither takes nor
        /// sets it.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String category
        {
            get
            {
                return this._category;
            }
            set
            {
                this.ReportPropertyChanging("category");
                // Passing true as the second argument lets null through; with false,
                // StructuralObject.SetValidValue throws a ConstraintException for a null string.
                this._category = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("category");
            }
        }
        /// <summary>
        /// Stays null until assigned, both on a new instance and on one built by CreateTBTest.
        /// </summary>
        private global::System.String _category;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String productName
        {
            get
            {
                return this._productName;
            }
            set
            {
                this.ReportPropertyChanging("productName");
                // Same nullable string pattern as category: reporting always runs, null is
                // accepted, and the name passed to both report calls matches the property.
                this._productName = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("productName");
            }
        }
        private global::System.String _productName;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String productType
        {
            get
            {
                return this._productType;
            }
            set
            {
                this.ReportPropertyChanging("productType");
                this._productType = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("productType");
            }
        }
        private global::System.String _productType;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String productCategory
        {
            get
            {
                return this._productCategory;
            }
            set
            {
                this.ReportPropertyChanging("productCategory");
                this._productCategory = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("productCategory");
            }
        }
        private global::System.String _productCategory;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String sampleNo
        {
            get
            {
                return this._sampleNo;
            }
            set
            {
                this.ReportPropertyChanging("sampleNo");
                // The string passed to ReportPropertyChanging and ReportPropertyChanged must match
                // the property name exactly; a copied setter that keeps another property's name
                // would report the wrong member.
                this._sampleNo = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("sampleNo");
            }
        }
        private global::System.String _sampleNo;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String productNo
        {
            get
            {
                return this._productNo;
            }
            set
            {
                this.ReportPropertyChanging("productNo");
                this._productNo = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("productNo");
            }
        }
        private global::System.String _productNo;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String fileNo
        {
            get
            {
                return this._fileNo;
            }
            set
            {
                this.ReportPropertyChanging("fileNo");
                this._fileNo = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("fileNo");
            }
        }
        private global::System.String _fileNo;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String projectNo
        {
            get
            {
                return this._projectNo;
            }
            set
            {
                this.ReportPropertyChanging("projectNo");
                this._projectNo = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("projectNo");
            }
        }
        private global::System.String _projectNo;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String tester
        {
            get
            {
                return this._tester;
            }
            set
            {
                this.ReportPropertyChanging("tester");
                this._tester = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("tester");
            }
        }
        private global::System.String _tester;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String confirmor
        {
            get
            {
                return this._confirmor;
            }
            set
            {
                this.ReportPropertyChanging("confirmor");
                this._confirmor = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("confirmor");
            }
        }
        private global::System.String _confirmor;
    
        /// <summary>
        /// A required DateTime, so CreateTBTest takes it as a parameter; an instance made with new
        /// TBTest() instead holds default(DateTime) here until it is set.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime startTime
        {
            get
            {
                return this._startTime;
            }
            set
            {
                this.ReportPropertyChanging("startTime");
                // DateTime is a struct, so the one-argument overload applies and no null check is
                // possible or needed.
                this._startTime = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("startTime");
            }
        }
        private global::System.DateTime _startTime;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime endTime
        {
            get
            {
                return this._endTime;
            }
            set
            {
                this.ReportPropertyChanging("endTime");
                // endTime is set independently of startTime; the setter does not compare the two
                // or enforce any order between them.
                this._endTime = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("endTime");
            }
        }
        private global::System.DateTime _endTime;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String comment
        {
            get
            {
                return this._comment;
            }
            set
            {
                this.ReportPropertyChanging("comment");
                this._comment = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("comment");
            }
        }
        private global::System.String _comment;
    
        /// <summary>
        /// A required Double; like the other value-type properties it is a factory parameter and
        /// cannot be null.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Double interval
        {
            get
            {
                return this._interval;
            }
            set
            {
                this.ReportPropertyChanging("interval");
                // Any Double value, including negative numbers, passes through unchanged; the
                // setter applies no range check.
                this._interval = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("interval");
            }
        }
        private global::System.Double _interval;
    
        /// <summary>
        /// ext01 through ext05 are five optional string columns with identical setters; each
        /// reports changes under its own name and accepts null.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String ext01
        {
            get
            {
                return this._ext01;
            }
            set
            {
                this.ReportPropertyChanging("ext01");
                this._ext01 = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("ext01");
            }
        }
        private global::System.String _ext01;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String ext02
        {
            get
            {
                return this._ext02;
            }
            set
            {
                this.ReportPropertyChanging("ext02");
                this._ext02 = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("ext02");
            }
        }
        private global::System.String _ext02;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String ext03
        {
            get
            {
                return this._ext03;
            }
            set
            {
                this.ReportPropertyChanging("ext03");
                // Same nullable string handling as ext01; only the reported property name differs.
                this._ext03 = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("ext03");
            }
        }
        private global::System.String _ext03;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String ext04
        {
            get
            {
                return this._ext04;
            }
            set
            {
                this.ReportPropertyChanging("ext04");
                this._ext04 = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("ext04");
            }
        }
        private global::System.String _ext04;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String ext05
        {
            get
            {
                return this._ext05;
            }
            set
            {
                this.ReportPropertyChanging("ext05");
                this._ext05 = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("ext05");
            }
        }
        private global::System.String _ext05;
    
        /// <summary>
        /// Optional binary column; byte arrays, like strings, are reference types and so use the
        /// nullable overload.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Byte[] groups
        {
            get
            {
                // Unlike the string getters, the byte array getters read through
                // StructuralObject.GetValidValue instead of returning the field directly.
                return StructuralObject.GetValidValue(this._groups);
            }
            set
            {
                this.ReportPropertyChanging("groups");
                // Null is accepted here because the true argument marks the column as nullable.
                this._groups = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("groups");
            }
        }
        private global::System.Byte[] _groups;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Byte[] setting
        {
            get
            {
                // Read through GetValidValue in the same way as groups.
                return StructuralObject.GetValidValue(this._setting);
            }
            set
            {
                this.ReportPropertyChanging("setting");
                // Same nullable byte array handling as groups, reported under the name "setting".
                this._setting = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("setting");
            }
        }
        private global::System.Byte[] _setting;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String productMark
        {
            get
            {
                return this._productMark;
            }
            set
            {
                this.ReportPropertyChanging("productMark");
                this._productMark = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("productMark");
            }
        }
        private global::System.String _productMark;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String clientCompanyName
        {
            get
            {
                return this._clientCompanyName;
            }
            set
            {
                this.ReportPropertyChanging("clientCompanyName");
                this._clientCompanyName = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("clientCompanyName");
            }
        }
        private global::System.String _clientCompanyName;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String makerName
        {
            get
            {
                return this._makerName;
            }
            set
            {
                this.ReportPropertyChanging("makerName");
                this._makerName = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("makerName");
            }
        }
        private global::System.String _makerName;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String testCategory
        {
            get
            {
                return this._testCategory;
            }
            set
            {
                this.ReportPropertyChanging("testCategory");
                this._testCategory = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("testCategory");
            }
        }
        private global::System.String _testCategory;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String sampleSource
        {
            get
            {
                return this._sampleSource;
            }
            set
            {
                this.ReportPropertyChanging("sampleSource");
                this._sampleSource = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("sampleSource");
            }
        }
        private global::System.String _sampleSource;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String sampleNum
        {
            get
            {
                return this._sampleNum;
            }
            set
            {
                this.ReportPropertyChanging("sampleNum");
                this._sampleNum = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("sampleNum");
            }
        }
        private global::System.String _sampleNum;
    
        /// <summary>
        /// One of the three required dates that CreateTBTest takes, together with productDate and
        /// sampleGotDate.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime sampleDate
        {
            get
            {
                return this._sampleDate;
            }
            set
            {
                this.ReportPropertyChanging("sampleDate");
                // Stored as given; the setter applies no check against the other date properties.
                this._sampleDate = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("sampleDate");
            }
        }
        private global::System.DateTime _sampleDate;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime productDate
        {
            get
            {
                return this._productDate;
            }
            set
            {
                this.ReportPropertyChanging("productDate");
                this._productDate = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("productDate");
            }
        }
        private global::System.DateTime _productDate;
    
        /// <summary>
        /// The last required DateTime; like the other dates it defaults to default(DateTime) on an
        /// instance not built by the factory.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime sampleGotDate
        {
            get
            {
                return this._sampleGotDate;
            }
            set
            {
                this.ReportPropertyChanging("sampleGotDate");
                this._sampleGotDate = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("sampleGotDate");
            }
        }
        private global::System.DateTime _sampleGotDate;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String sampleStatus
        {
            get
            {
                return this._sampleStatus;
            }
            set
            {
                this.ReportPropertyChanging("sampleStatus");
                this._sampleStatus = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("sampleStatus");
            }
        }
        private global::System.String _sampleStatus;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String samplePlan
        {
            get
            {
                return this._samplePlan;
            }
            set
            {
                this.ReportPropertyChanging("samplePlan");
                this._samplePlan = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("samplePlan");
            }
        }
        private global::System.String _samplePlan;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String testRule
        {
            get
            {
                return this._testRule;
            }
            set
            {
                this.ReportPropertyChanging("testRule");
                this._testRule = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("testRule");
            }
        }
        private global::System.String _testRule;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String testLocation
        {
            get
            {
                return this._testLocation;
            }
            set
            {
                this.ReportPropertyChanging("testLocation");
                this._testLocation = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("testLocation");
            }
        }
        private global::System.String _testLocation;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String reportNo
        {
            get
            {
                return this._reportNo;
            }
            set
            {
                this.ReportPropertyChanging("reportNo");
                this._reportNo = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("reportNo");
            }
        }
        private global::System.String _reportNo;
    
        /// <summary>
        /// The property name, spelling included, must stay as it is, because attribute-based
        /// mapping ties the CLR property to the model property by name.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String ambientTemperture
        {
            get
            {
                return this._ambientTemperture;
            }
            set
            {
                this.ReportPropertyChanging("ambientTemperture");
                this._ambientTemperture = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("ambientTemperture");
            }
        }
        private global::System.String _ambientTemperture;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String ambientHumidity
        {
            get
            {
                return this._ambientHumidity;
            }
            set
            {
                this.ReportPropertyChanging("ambientHumidity");
                // Stored as a string, not a number, so no numeric parsing or range check happens
                // here.
                this._ambientHumidity = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("ambientHumidity");
            }
        }
        private global::System.String _ambientHumidity;
    
        /// <summary>
        /// InnerName, ClassName and DeviceIDs use a different capitalisation from the other
        /// properties; the names must still match the model exactly, since the mapping is
        /// case-sensitive.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String InnerName
        {
            get
            {
                return this._InnerName;
            }
            set
            {
                this.ReportPropertyChanging("InnerName");
                this._InnerName = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("InnerName");
            }
        }
        private global::System.String _InnerName;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String ClassName
        {
            get
            {
                return this._ClassName;
            }
            set
            {
                this.ReportPropertyChanging("ClassName");
                this._ClassName = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("ClassName");
            }
        }
        private global::System.String _ClassName;
    
        /// <summary>
        /// Held as one nullable string; the setter does not split, parse or check its contents.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String DeviceIDs
        {
            get
            {
                return this._DeviceIDs;
            }
            set
            {
                this.ReportPropertyChanging("DeviceIDs");
                // Last of the TBTest properties; it reports under "DeviceIDs" like the others, and
                // null is allowed.
                this._DeviceIDs = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("DeviceIDs");
            }
        }
        private global::System.String _DeviceIDs;

        #endregion
    }

    /// <summary>
    /// Entity class bound to the TBUser type of the same model, built on the same pattern as
    /// TBTest: an Int64 key, a required nodeId, and optional string and binary columns, with
    /// DataContract references kept by IsReference=true.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBUser")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class TBUser : EntityObject
    {
        #region 工厂方法
    
        /// <summary>
        /// 创建一个新的 TBUser 对象。
        /// </summary>
        /// <param name="id">id 属性的初始值。</param>
        /// <param name="nodeId">nodeId 属性的初始值。</param>
        /// <param name="isSuperAdmin">IsSuperAdmin 属性的初始值。</param>
        public static TBUser CreateTBUser(global::System.Int64 id, global::System.Int64 nodeId, global::System.Boolean isSuperAdmin)
        {
            // Sets only the three required properties; FullName, Password, Email and ExtData stay
            // null.
            TBUser tBUser = new TBUser();
            tBUser.id = id;
            tBUser.nodeId = nodeId;
            // IsSuperAdmin is the only required non-key member besides nodeId, so the factory must
            // be given an explicit true or false.
            tBUser.IsSuperAdmin = isSuperAdmin;
            return tBUser;
        }

        #endregion
        #region 基元属性
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return this._id;
            }
            set
            {
                // Same key guard as TBTest.id: assigning the current value reports nothing, which
                // keeps a same-value write on an attached entity from touching the key.
                if (this._id != value)
                {
                    this.ReportPropertyChanging("id");
                    this._id = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("id");
                }
            }
        }
        private global::System.Int64 _id;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 nodeId
        {
            get
            {
                return this._nodeId;
            }
            set
            {
                this.ReportPropertyChanging("nodeId");
                // Reports on every write, even when the value is the same.
                this._nodeId = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("nodeId");
            }
        }
        private global::System.Int64 _nodeId;
    
        /// <summary>
        /// Optional string column; the true argument lets a null name through.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String FullName
        {
            get
            {
                return this._FullName;
            }
            set
            {
                this.ReportPropertyChanging("FullName");
                this._FullName = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("FullName");
            }
        }
        private global::System.String _FullName;
    
        /// <summary>
        /// Optional binary column, read through GetValidValue like the byte arrays on TBTest.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.Byte[] Password
        {
            get
            {
                return StructuralObject.GetValidValue(this._Password);
            }
            set
            {
                this.ReportPropertyChanging("Password");
                // Takes the given byte array with the nullable overload; null clears the column.
                this._Password = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("Password");
            }
        }
        private global::System.Byte[] _Password;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String Email
        {
            get
            {
                return this._Email;
            }
            set
            {
                this.ReportPropertyChanging("Email");
                // Stored as any string or null; the setter does not check the format.
                this._Email = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("Email");
            }
        }
        private global::System.String _Email;
    
        /// <summary>
        /// A required Boolean, so it cannot be null and defaults to false on an instance made with
        /// new TBUser().
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Boolean IsSuperAdmin
        {
            get
            {
                return this._IsSuperAdmin;
            }
            set
            {
                this.ReportPropertyChanging("IsSuperAdmin");
                this._IsSuperAdmin = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("IsSuperAdmin");
            }
        }
        private global::System.Boolean _IsSuperAdmin;
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String ExtData
        {
            get
            {
                return this._ExtData;
            }
            set
            {
                this.ReportPropertyChanging("ExtData");
                // Optional free-form string column; the setter does not interpret its contents.
                this._ExtData = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("ExtData");
            }
        }
        private global::System.String _ExtData;
        #endregion
    }

    /// <summary>
    /// Entity class bound to the TBUserRole type, holding a user id and a role id as plain Int64
    /// scalars; it declares no navigation property, so it carries no object reference to a TBUser.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="MelviRix.Test.DBAccess", Name="TBUserRole")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class TBUserRole : EntityObject
    {
        #region 工厂方法
    
        /// <summary>
        /// 创建一个新的 TBUserRole 对象。
        /// </summary>
        /// <param name="id">id 属性的初始值。</param>
        /// <param name="userID">UserID 属性的初始值。</param>
        /// <param name="roleID">RoleID 属性的初始值。</param>
        public static TBUserRole CreateTBUserRole(global::System.Int64 id, global::System.Int64 userID, global::System.Int64 roleID)
        {
            // All three properties are required, so this factory leaves nothing at a null default.
            TBUserRole tBUserRole = new TBUserRole();
            tBUserRole.id = id;
            tBUserRole.UserID = userID;
            tBUserRole.RoleID = roleID;
            return tBUserRole;
        }

        #endregion
        #region 基元属性
    
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 id
        {
            get
            {
                return this._id;
            }
            set
            {
                // Same guard as the other id setters: an unchanged key value causes no change
                // report.
                if (this._id != value)
                {
                    this.ReportPropertyChanging("id");
                    this._id = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("id");
                }
            }
        }
        private global::System.Int64 _id;
    
        /// <summary>
        /// Holds the user key as a plain number; nothing in this class checks that a TBUser with
        /// this id exists.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 UserID
        {
            get
            {
                return this._UserID;
            }
            set
            {
                this.ReportPropertyChanging("UserID");
                // Written through the value-type overload, so any Int64, including 0 or a negative
                // value, is stored as given.
                this._UserID = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("UserID");
            }
        }
        private global::System.Int64 _UserID;
    
        /// <summary>
        /// Like UserID, a plain required Int64 with no link checked by this class.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 RoleID
        {
            get
            {
                return this._RoleID;
            }
            set
            {
                this.ReportPropertyChanging("RoleID");
                this._RoleID = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("RoleID");
            }
        }
        /// <summary>
        /// Backing field for RoleID, filled by the factory through the setter or by serialization
        /// directly.
        /// </summary>
        private global::System.Int64 _RoleID;

        #endregion
    }

    #endregion
}
