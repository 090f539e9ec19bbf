using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MelviRix.Test.Editor
{
    /// <summary>
    /// 演算
    /// </summary>
    public class 演算
    {
        /// <summary>
        /// 演算設定
        /// </summary>
        public MathSetting MathSetting { get; set; } = new MathSetting();
    }

    /// <summary>
    /// 演算設定
    /// </summary>
    public class MathSetting
    {
        /// <summary>
        /// 演算チャネル
        /// </summary>
        public List<MathChannel> MathChannel { get; set; } = new List<MathChannel>();
    }


    /// <summary>
    /// 演算チャンネル
    /// </summary>
    public class MathChannel
    {
        /// <summary>
        /// タグ番号
        /// </summary>
        public string TagNo { get; set; }

        /// <summary>
        /// タグ注释
        /// </summary>
        public string TagComment { get; set; }

        /// <summary>
        /// 小数点
        /// </summary>
        public int DeciPos { get; set; }

        /// <summary>
        /// LO表示下限
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// HI表示上限
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// 単位
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 演算式
        /// </summary>
        public string Expression { get; set; }

        /// <summary>
        /// 初期値
        /// </summary>
        public double InitValue { get; set; }

        /// <summary>
        /// TLOG出力周期
        /// </summary>
        public int TLOGTime { get; set; }

        /// <summary>
        /// アラーム情報
        /// </summary>
        public List<AlarmSetting> AlarmSetting { get; set; } = new List<AlarmSetting>();
    }

    /// <summary>
    /// アラーム情報
    /// </summary>
    public class AlarmSetting
    {
        /// <summary>
        /// タイプ
        /// </summary>
        public string Type { get; set; } = "OFF";

        /// <summary>
        /// アラーム値
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// ヒステリシス
        /// </summary>
        public double Hysteresis { get; set; }

        /// <summary>
        /// アラーム遅延
        /// </summary>
        public double AlarmDelay { get; set; }
    }
}
