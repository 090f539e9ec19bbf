namespace MelviRix.Test.Editor {
    /// <summary>
    ///   指定したキーともてリソースをルックアップなどのためのかぶっている、厳密に型付けられたリソース クラス。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }
        
        /// <summary>
        ///   このクラスで使用されるキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelviRix.Test.Editor.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべてリソース ルックアップの
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   「Wave」に類似している「ACQWave」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_ACQWave {
            get {
                return ResourceManager.GetString("IDS_ACQWave", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「保护类型」に類似している「AlarmType」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_AlarmType {
            get {
                return ResourceManager.GetString("IDS_AlarmType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「保护设定值」に類似している「AlarmValue」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_AlarmValue {
            get {
                return ResourceManager.GetString("IDS_AlarmValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「基本情报」に類似している「BasicInfo」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_BasicInfo {
            get {
                return ResourceManager.GetString("IDS_BasicInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「备注」に類似している「Comment」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Comment {
            get {
                return ResourceManager.GetString("IDS_Comment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「条件」に類似している「Condition」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Condition {
            get {
                return ResourceManager.GetString("IDS_Condition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「复制」に類似している「Copy」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Copy {
            get {
                return ResourceManager.GetString("IDS_Copy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「表达式」に類似している「CustomExpression」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_CustomExpression {
            get {
                return ResourceManager.GetString("IDS_CustomExpression", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「试验过程显示设定」に類似している「CustomizedDisplay」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_CustomizedDisplay {
            get {
                return ResourceManager.GetString("IDS_CustomizedDisplay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「显示设定文件(*.cds)|*.cds」に類似している「CustomizedDisplayFilter」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_CustomizedDisplayFilter {
            get {
                return ResourceManager.GetString("IDS_CustomizedDisplayFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「试验过程监视面板」に類似している「CustomizedMonitor」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_CustomizedMonitor {
            get {
                return ResourceManager.GetString("IDS_CustomizedMonitor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「监视面板文件(*.cmp)|*.cmp」に類似している「CustomizedMonitorFilter」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_CustomizedMonitorFilter {
            get {
                return ResourceManager.GetString("IDS_CustomizedMonitorFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「小数点」に類似している「DeciPos」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_DeciPos {
            get {
                return ResourceManager.GetString("IDS_DeciPos", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「公式编辑」に類似している「EditFormula」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_EditFormula {
            get {
                return ResourceManager.GetString("IDS_EditFormula", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「递增」に類似している「Increase」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Increase {
            get {
                return ResourceManager.GetString("IDS_Increase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「时间间隔」に類似している「Interval」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Interval {
            get {
                return ResourceManager.GetString("IDS_Interval", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「公式错误」に類似している「InvalidExpression」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_InvalidExpression {
            get {
                return ResourceManager.GetString("IDS_InvalidExpression", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「演算通道」に類似している「MathChannel」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_MathChannel {
            get {
                return ResourceManager.GetString("IDS_MathChannel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「公式」に類似している「MathExpression」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_MathExpression {
            get {
                return ResourceManager.GetString("IDS_MathExpression", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「最大值」に類似している「Max」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Max {
            get {
                return ResourceManager.GetString("IDS_Max", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「测量通道」に類似している「MeasChannel」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_MeasChannel {
            get {
                return ResourceManager.GetString("IDS_MeasChannel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「试验指标」に類似している「Metrics」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Metrics {
            get {
                return ResourceManager.GetString("IDS_Metrics", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「最小值」に類似している「Min」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Min {
            get {
                return ResourceManager.GetString("IDS_Min", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「分钟」に類似している「Minute」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Minute {
            get {
                return ResourceManager.GetString("IDS_Minute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「毫秒」に類似している「MSecond」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_MSecond {
            get {
                return ResourceManager.GetString("IDS_MSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「否」に類似している「No」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_No {
            get {
                return ResourceManager.GetString("IDS_No", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「试验参数」に類似している「Param」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Param {
            get {
                return ResourceManager.GetString("IDS_Param", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「报告模板(*.docx)|*.docx」に類似している「ReportTemplateFilter」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_ReportTemplateFilter {
            get {
                return ResourceManager.GetString("IDS_ReportTemplateFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「秒」に類似している「Second」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Second {
            get {
                return ResourceManager.GetString("IDS_Second", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「TAG注释」に類似している「TagComment」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_TagComment {
            get {
                return ResourceManager.GetString("IDS_TagComment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「TagNo」に類似している「TagNo」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_TagNo {
            get {
                return ResourceManager.GetString("IDS_TagNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「自定义指标」に類似している「TestMetrics」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_TestMetrics {
            get {
                return ResourceManager.GetString("IDS_TestMetrics", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「自定义参数」に類似している「TestParam」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_TestParam {
            get {
                return ResourceManager.GetString("IDS_TestParam", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「自定义测试」に類似している「TestPoint」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_TestPoint {
            get {
                return ResourceManager.GetString("IDS_TestPoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「报告模板」に類似している「TestReportTemplate」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_TestReportTemplate {
            get {
                return ResourceManager.GetString("IDS_TestReportTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「试验脚本」に類似している「TestScript」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_TestScript {
            get {
                return ResourceManager.GetString("IDS_TestScript", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「提示」に類似している「TestTip」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_TestTip {
            get {
                return ResourceManager.GetString("IDS_TestTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「试验项目」に類似している「TestTypeName」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_TestTypeName {
            get {
                return ResourceManager.GetString("IDS_TestTypeName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「TLOG出力周期」に類似している「TLOGTime」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_TLOGTime {
            get {
                return ResourceManager.GetString("IDS_TLOGTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「单位」に類似している「Unit」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Unit {
            get {
                return ResourceManager.GetString("IDS_Unit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「是否使用」に類似している「UseOrNot」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_UseOrNot {
            get {
                return ResourceManager.GetString("IDS_UseOrNot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「值」に類似している「Value」という類似のバーミサー を調べます。
        /// </summary>
        public static string IDS_Value {
            get {
                return ResourceManager.GetString("IDS_Value", resourceCulture);
            }
        }
    }
}
