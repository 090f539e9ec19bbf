/*
 * Holds a statistic project's work panel data: the test setting is kept wrapped in a
 * StatisticProjectSetting, and the Setting property reads and writes through that wrapper, while
 * two string lists carry sample level and type attributes for display.
 */
using MelviRix.Test.Base;
using System.Collections.Generic;
using MelviRix.Data;
using System.ServiceModel;
using System.Net.Mail;
using MelviRix.Test.Script;
using MelviRix.Test.Logic;
using System.Windows;
using static MelviRix.Test.Logic.StatisticProjectSetting;

namespace MelviRix.Test.Panel
{
    class WorkPanelStatisticProjectDataModel : WorkPanelProjectDataModel
    {
        // 複数測定データから個別測定結果・集計結果を求め、条件判定を行って成績書データを生成する処理用データ
        public StatisticProjectSetting StatisticProjSetting;

        // サンプル属性情報格納用データ（画面表示用として、テールランプパネルに持たせている属性情報めも格納する
        public List<string> SampleLevels;
        public List<string> SampleTypes;

        public override TestSetting Setting
        {
            // Reads through the wrapper, so the result is the setting held by the last non-null
            // assignment.
            get { return StatisticProjSetting.Setting; }
            protected set
            {
                // A null assignment is ignored, which keeps the previous wrapper and its setting.
                if (value != null)
                {
                    StatisticProjSetting = new StatisticProjectSetting(value);
                }
            }
        }

        //************************************************************
        //  コンストラクタ・デストラクタ
        //************************************************************
        /// <summary>
        /// パネル用データクラスのコンストラクタ
        /// </summary>
        /// <param name="node">パネルの情報を表示するノード</param>
        public WorkPanelStatisticProjectDataModel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, TestSetting setting, string ownerName) : base(serverDataModel, node, subNodes, mode, setting, ownerName)
        {
            // サンプル属性情報格納用データの初期化（画面表示用として、テールランプパネルに持たせている属性情報は格納する
            SampleLevels = new List<string>();
            // Both lists start empty for each new model, and the constructor adds nothing to them.
            SampleTypes = new List<string>();
        }
    }
}
