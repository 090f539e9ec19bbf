/*
 * Carries a communication channel's display address, plus a dump-data flag, as a serializable
 * IComm that can cross a service boundary. The second constructor copies the address from a live
 * channel once. After that, GetDisplayAddress only returns that copy. Every other IComm member
 * throws NotSupportedException.
 */
using System;
using System.Runtime.Serialization;

namespace MelviRix.Driver.LibDriverProxyContract {

    [DataContract]
    public class FakeComm : IComm {
        /// <summary>
        /// Marked DataMember while private, which DataContractSerializer honours, so the address
        /// travels with the object.
        /// </summary>
        [DataMember]
        private string _displayAddr;
        [DataMember]
        public bool EnableDumpData { get; set; }

        public FakeComm() {
            _displayAddr = "";
        }

        /// <summary>
        /// A null channel, or any exception thrown by its GetDisplayAddress, leaves the address as
        /// the empty string set above.
        /// </summary>
        public FakeComm(IComm comm) {
            _displayAddr = "";
            if (comm != null) {
                try {
                    _displayAddr = comm.GetDisplayAddress();
                }
                catch { }
            }
        }

        /// <summary>
        /// Only GetDisplayAddress is usable on this type, so callers must not open, close, send or
        /// receive through it.
        /// </summary>
        public void Close() {
            throw new NotSupportedException();
        }

        public object GetCommObject() {
            throw new NotSupportedException();
        }

        public string GetDisplayAddress() {
            return _displayAddr;
        }

        public bool IsOpen() {
            throw new NotSupportedException();
        }

        public bool Open() {
            throw new NotSupportedException();
        }

        public bool Receive(byte[] buf, int offset, int size) {
            throw new NotSupportedException();
        }

        public bool Receive(byte[] buf, int offset, int size, ref int length) {
            throw new NotSupportedException();
        }

        public bool Receive(byte[] buf, ref int length, byte[] endMarks, byte[] headTrimChars = null) {
            throw new NotSupportedException();
        }

        public bool Receive(byte[] buf, ref int length, int timeout, byte[] endMarks, byte[] headTrimChars = null) {
            throw new NotSupportedException();
        }

        public bool ReceiveSCPIBlock(out byte[] buf, int trimTailSize = 0, int batchDataSize = 2048) {
            throw new NotSupportedException();
        }

        public bool RecvString(out string s, byte[] endMarks, byte[] headTrimChars = null) {
            throw new NotSupportedException();
        }

        public bool Send(byte[] buf, int length) {
            throw new NotSupportedException();
        }

        public bool Send(byte[] buf, int length, int timeout) {
            throw new NotSupportedException();
        }

        public bool SendString(string s) {
            throw new NotSupportedException();
        }
    }
}
