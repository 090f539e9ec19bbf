/*
 * Wraps a ModbusMaster so that each read and write can run under a shared lock, followed by a
 * pause. Every public method passes the matching ModbusMaster call to SyncExecute, and the lambda
 * stores any result in a local that is returned afterwards. Exceptions from the master reach the
 * caller. Giving several proxies the same lock object makes their commands run one at a time.
 */
using System;
using Modbus.Device;

namespace MelviRix.Driver
{
    /// <summary>
    /// IModbusMasterのプロキシ
    /// </summary>
    internal class ModbusMasterProxy
    {
        /// <summary>MODBUS通信する本体</summary>
        private readonly ModbusMaster port;

        /// <summary>排他制御用ロックオブジェクト</summary>
        private object commLock;

        /// <summary>コマンド間の間隔（ミリ秒）</summary>
        private readonly int commDelayMs;


        /// <summary>
        /// A null commLock turns off both locking and the delay; commDelayMs takes effect only when
        /// a lock is given.
        /// </summary>
        public ModbusMasterProxy(ModbusMaster port, object commLock = null, int commDelayMs = 0)
        {
            this.port = port;
            this.commLock = commLock;
            this.commDelayMs = commDelayMs;
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            bool[] ret = null;
            // The lambda writes the master's result into ret, which is returned once SyncExecute
            // completes.
            SyncExecute(() => ret = port.ReadCoils(slaveAddress, startAddress, numberOfPoints));
            return ret;
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            bool[] ret = null;
            SyncExecute(() => ret = port.ReadInputs(slaveAddress, startAddress, numberOfPoints));
            return ret;
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            ushort[] ret = null;
            SyncExecute(() => ret = port.ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints));
            return ret;
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            ushort[] ret = null;
            SyncExecute(() => ret = port.ReadInputRegisters(slaveAddress, startAddress, numberOfPoints));
            return ret;
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            SyncExecute(() => port.WriteSingleCoil(slaveAddress, coilAddress, value));
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            SyncExecute(() => port.WriteSingleRegister(slaveAddress, registerAddress, value));
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            SyncExecute(() => port.WriteMultipleRegisters(slaveAddress, startAddress, data));
        }

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            SyncExecute(() => port.WriteMultipleCoils(slaveAddress, startAddress, data));
        }

        public ushort[] ReadWriteMultipleRegisters(byte slaveAddress, ushort startReadAddress, ushort numberOfPointsToRead, ushort startWriteAddress,
                                                   ushort[] writeData)
        {
            ushort[] ret = null;
            SyncExecute(() => ret = port.ReadWriteMultipleRegisters(slaveAddress, startReadAddress, numberOfPointsToRead,
                                                                    startWriteAddress, writeData));
            return ret;
        }
        /// <summary>
        /// 指定した処理を、排他ロックして実行する
        /// </summary>
        /// <param name="act">処理</param>
        /// <remarks>通信オブジェクトロックの外でさらに排他ロックをかけたいことがあったので、
        /// 独自の排他ロックを用意した。</remarks>
        private void SyncExecute(Action act)
        {
            // The pause runs while the lock is still held, so the next command on the same lock
            // starts at least commDelayMs after this one finishes. If act throws, the lock is
            // released and the pause is skipped.
            if (commLock != null)
            {
                lock (commLock)
                {
                    act();
                    if (commDelayMs > 0)
                    {
                        System.Threading.Thread.Sleep(commDelayMs);
                    }
                }
            }
            else
            {
                // Without a lock the call runs directly with no pause, even if commDelayMs is set.
                act();
            }
        }
    }
}
