/*
 * Data model for a simple test, layered on WorkPanelTestRunnerDataModel. Setting prefers an
 * explicitly assigned TSSetting and otherwise treats the node itself as the TestSetting. History
 * providers, statistics, reports and setting storage are no-ops that report success. ResetTest
 * refreshes status when it succeeds. ConstructDisplaySetting packs each group that has channels
 * into consecutive display groups and numbers their waves across all groups.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

using MelviRix.Data.Core;
using MelviRix.Test.Base;
using MelviRix.Message;

namespace MelviRix.Test.Panel {
	/// <summary>
	/// パネルの状態や処理を管理するデータモデルクラス
	/// </summary>
	public class WorkPanelSimpleTestRunnerDataModel : WorkPanelTestRunnerDataModel {
		/// <summary>
		/// Assigned by the panel's Start; it is null when nobody listens for auto-start.
		/// </summary>
		public EventHandler OnTestAutoStopEvent;

        // モジュール毎のテスト設定情報
		public TestSetting TSSetting {
			get;
			set;
		}
        // モジュール毎のテスト設定情報（実体の切替え）
        public override TestSetting Setting {
			// Falls back to the node cast as TestSetting, which is null if the node is some other
			// type.
			get {
				if (TSSetting != null) {
					return TSSetting;
				}
				else {
					return Node as TestSetting;
				}
			}
			// Null assignments are ignored. A non-null value is stored and raises a change
			// notification for "TestInfo".
			protected set {
				if (value != null) {
					TSSetting = value;
					OnPropertyChanged("TestInfo");
				}
			}
		}

		public WorkPanelSimpleTestRunnerDataModel(IServerDataModel serverDataModel, Node node, WorkPanelMode mode)
			: base(serverDataModel, node, mode) {

			// Starting with null makes Setting read from the node until a setting is assigned.
			this.TSSetting = null;
		}

		public override ErrorCode StartTest() {
			var result = base.StartTest();

			return result;
		}

		public override ErrorCode StopTest() {
			return base.StopTest();
		}

		public override ErrorCode CancelTest() {
			return base.CancelTest();
		}

		public override string MakeDataFileRelativePath() {
			string relativePath = "";
			// Returns an empty string while TSSetting is unset, even if the node itself is a
			// TestSetting.
			if (TSSetting != null) {
				relativePath = TSSetting.MakeTrendDataFilePath();
			}

			return relativePath;
		}

		/// <summary>
		/// テスト履歴からのデータプロバイダ作成
		/// </summary>
		/// <returns></returns>
		protected override ErrorCode ConstructHistoryDataProvider(out IDataProvider provider) {
			// シンプルテストはなし
			provider = null;
			// Reports success with no provider, since a simple test has no history view.
			return ErrorCode.NONE;
		}

		public override void ExecStatistic() {
			// シンプルテストはなし

		}

		public override void GenerateReport(SystemData sysData, JToken obj) {
        }

		/// <summary>
		/// コメントなどの保存を行う
		/// </summary>
		public override bool StoreTestSetting() {
			// Nothing is saved, but the call still reports success.
			return true;
		}

		/// <summary>
		/// テストリセット
		/// </summary>
		/// <returns></returns>
		public override ErrorCode ResetTest() {
			ErrorCode result = base.ResetTest();

			// The status is refreshed only after a successful reset.
			if (result == ErrorCode.NONE) {
				UpdateTestStatus();
			}

			return result;
		}

		/// <summary>
		/// DisplaySetting構築処理
		/// </summary>
		protected override void ConstructDisplaySetting() {
			//　予備を含めた総グループ数の初期化
			for (var gpIdx = 0; gpIdx < displaySetting.groups.Length; gpIdx++){
				displaySetting.groups[gpIdx].use = false;
			}
			displaySetting.labelMode = LabelMode.BothDigit;
			displaySetting.showAlarm = true;
			//　アプリストアの設定情報をディスプレイ設定情報にコピー
			CopyAppSettingToDisplaySetting(displaySetting);

			// Non-empty groups are packed to the front. For example, with groups [0 ch, 2 ch, 1
			// ch] the result is display groups 0 and 1, holding logical channels 0 and 1, then 2.
			int totalActGroupCnt = 0;	//　総アクティブグループ数
			int totalWaveCnt_Need = 0;	//　総アクティブ波形数
			//　使用Slotだけ取得(-1のフィルタ)
			for (var gpIdx = 0; gpIdx < Setting.Groups.Count; gpIdx++){
				if(Setting.Groups[gpIdx] != null &&	//　nullガード
					Setting.Groups[gpIdx].Channels != null &&	//　nullガード
					Setting.Groups[gpIdx].Channels.Count > 0)	//　グループが配置されているかチェック
				{
					bool useGroup = false;	//　グループに配下のchがが存在するか否かの判定値

					// 該当するグループ、波形設定情報を引く
					GroupSetting cpGpSetting = displaySetting.groups[totalActGroupCnt++];
					cpGpSetting.groupName = Setting.Groups[gpIdx].Name;
					cpGpSetting.zoneMode = 1;
					cpGpSetting.dataPerLine = 1;
					cpGpSetting.cursorA = -1;
					cpGpSetting.cursorB = -1;
					cpGpSetting.viewStartDataNo = 0;

					int gp_lcl_idx = 0;
					for (var chIdx = 0; chIdx < Setting.Groups[gpIdx].Channels.Count; chIdx++) {
						DeviceChannelSetting devChSetting = null;
						// Uses the entry's own channel if set, otherwise the channel behind its
						// terminal.
						if (Setting.Groups[gpIdx].Channels[chIdx].Channel != null) {
							devChSetting = Setting.Groups[gpIdx].Channels[chIdx].Channel;
						}
						else {
							devChSetting = Setting.Groups[gpIdx].Channels[chIdx].Terminal.Channel;
						}

						WaveSetting cpWaveSetting = cpGpSetting.waves[gp_lcl_idx++];
						cpWaveSetting.logicalChNo = totalWaveCnt_Need++;
						cpWaveSetting.use = true;
						// Scale follows the channel range. Trips 0 and 1 are enabled at the max
						// and min, while trips 2 and 3 hold the same values but stay disabled.
						cpWaveSetting.scaleMin = devChSetting.Channel.min;
						cpWaveSetting.scaleMax = devChSetting.Channel.max;
						cpWaveSetting.zoneMin = 0.0;
						cpWaveSetting.zoneMax = 100.0;
						cpWaveSetting.format = DigitFormat.Integer;
						cpWaveSetting.meterType = MelviRix.Data.Core.MeterType.Digital;
						// The color comes from the index within the group, so colors restart for
						// each group.
						cpWaveSetting.color = GroupSetting.GetColor(chIdx);
						//　Y軸
						cpWaveSetting.yAxis.no = (short)chIdx;
						cpWaveSetting.yAxis.type = AxisType.Left;
						cpWaveSetting.yAxis.titleMode = TitleMode.Auto;
						cpWaveSetting.yAxis.title = "";
						cpWaveSetting.yAxis.tripUse[0] = true;
						cpWaveSetting.yAxis.tripValue[0] = devChSetting.Channel.max;
						cpWaveSetting.yAxis.tripColor[0] = GroupSetting.GetColor(0);
						cpWaveSetting.yAxis.tripUse[1] = true;
						cpWaveSetting.yAxis.tripValue[1] = devChSetting.Channel.min;
						cpWaveSetting.yAxis.tripColor[1] = GroupSetting.GetColor(1);
						cpWaveSetting.yAxis.tripUse[2] = false;
						cpWaveSetting.yAxis.tripValue[2] = devChSetting.Channel.max;
						cpWaveSetting.yAxis.tripColor[2] = GroupSetting.GetColor(2);
						cpWaveSetting.yAxis.tripUse[3] = false;
						cpWaveSetting.yAxis.tripValue[3] = devChSetting.Channel.min;
						cpWaveSetting.yAxis.tripColor[3] = GroupSetting.GetColor(3);
						cpWaveSetting.yAxis.frontChNo = -1;
						cpWaveSetting.yAxis.gridUse = false;
						cpWaveSetting.yAxis.gridValue = 1;

						useGroup = true;
					}

					// 他は無視しておく
					for (var spareChIdx = Setting.Groups[gpIdx].Channels.Count; spareChIdx < DataHelper.NUM_WavePerGroup; spareChIdx++) {
						WaveSetting cpWaveSetting = cpGpSetting.waves[gp_lcl_idx++];
						cpWaveSetting.logicalChNo = -1;
						cpWaveSetting.use = false;
					}

					// 使っているかをここで更新
					cpGpSetting.use = useGroup;
				}
			}
		}
	}
}
