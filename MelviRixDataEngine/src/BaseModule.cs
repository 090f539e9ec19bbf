/*
 * Base class for periodic device modules: a caller passes a rising tick count to OnExecute, which
 * forwards to the overridable Execute only on ticks that match Interval. Start and Stop are empty
 * hooks, and the status value is only stored and returned.
 */
using System;

namespace MelviRix.Data.Engine
{
    /// <summary>设备处理模块基类</summary>
    internal class BaseModule : IExecutable
    {
        /// <summary>
        /// Each value packs three fields: bits 8–15 hold the run state, bits 0–7 a sub value and
        /// bits 16–23 the module kind. States and kinds are numbered codes rather than single bits,
        /// so read them by masking and comparing.
        /// </summary>
        [FlagsAttribute]
        public enum ModuleStatus : uint
        {
            EMSTS_None = 0x0000,
            EMSTS_ToStop = 0x0100,
            EMSTS_Stopped = 0x0200,
            EMSTS_ToRun = 0x0300,
            EMSTS_Running = 0x0400,
            EMSTS_Error = 0xFF00,
            EMSTS_Monitor = 0x0500,
            EMSTS_RecordEnable = 0x0600,
            EMSTS_Recording = 0x0700,
            EMSTS_Wait = 0x0800, // 待机
            EMSTS_Mask = 0xFF00,
            EMSTS_SubMask = 0x00FF,
            EMSTS_Task     = 0x010000,
            EMSTS_Logger   = 0x020000,
            EMSTS_Sync     = 0x030000,
            EMSTS_Srv      = 0x040000,
            EMSTS_Combiner = 0x050000,
            EMSTS_BaseTime = 0x060000,
            EMSTS_Sampling = 0x070000,
            EMSTS_ModuleMask = 0xFF0000,
        }

        private ModuleStatus status = ModuleStatus.EMSTS_None;
        /// <summary>获取/设置 周期</summary>
        public int Interval { get; set; }

        /// <summary>构造函数</summary>
        public BaseModule()
        {
            Interval = 1000;
        }

        public virtual void Start()
        {
        }

        /// <summary>执行</summary>
        public virtual void OnExecute(long count)
        {
            // The integer divisor Interval / 100 sets the period in ticks. The default 1000 gives
            // 10, so Execute runs at counts 0, 10, 20 and so on, while 250 gives 2. Interval must
            // be at least 100, or the divisor is zero.
            if (count % (Interval / 100) == 0)
                Execute();
        }

        public virtual void Execute()
        {
        }

        public virtual void Stop()
        {
        }

        public ModuleStatus GetStatus()
        {
            return status;
        }

        public void SetStatus(ModuleStatus status)
        {
            this.status = status;
        }
    }
}
