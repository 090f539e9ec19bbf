/*
 * Defines per-transport settings objects that share one contract: each turns its own settings into
 * a connection string, with comma-separated fields where there is more than one value. CommParam
 * keeps one object of each kind and calls the one its CommType selects.
 */
namespace MelviRix.Driver
{
	public abstract class TMComm
	{
		public abstract string MakeConnectionString();
	}

	public class RS232C : TMComm
	{
		/// <summary>
		/// ポート
		/// </summary>
		public string Port { get; set; }

		/// <summary>
		/// ボーレート
		/// </summary>
		public int BaudRate { get; set; }

		/// <summary>
		/// パリティ
		/// </summary>
		public System.IO.Ports.Parity Parity { get; set; }

		/// <summary>
		/// データビット数
		/// </summary>
		public int DataBits { get; set; }

		/// <summary>
		/// ストップビット数
		/// </summary>
		public System.IO.Ports.StopBits StopBits { get; set; }

		/// <summary>
		/// フロー制御
		/// </summary>
		public System.IO.Ports.Handshake Handshake { get; set; }

		public RS232C()
		{
			Port = "COM1";
			BaudRate = 9600;
			Parity = System.IO.Ports.Parity.None;
			DataBits = 8;
			StopBits = System.IO.Ports.StopBits.One;
			Handshake = System.IO.Ports.Handshake.None;
		}

		/// <summary>
		/// Enums are written by name, so the defaults give COM1,9600,None,8,One,None.
		/// </summary>
		public override string MakeConnectionString()
		{
			return string.Format("{0},{1},{2},{3},{4},{5}", Port, BaudRate, Parity, DataBits, StopBits, Handshake);
		}
	}

	public class TMGpib : TMComm
	{
		/// <summary>
		/// TMGPIBのパラメータ
		/// </summary>
		public int Address { get; set; }

		public TMGpib()
		{
			Address = 1;
		}

		/// <summary>
		/// The GPIB address alone is the connection string; the default is 1.
		/// </summary>
		public override string MakeConnectionString()
		{
			return Address.ToString();
		}
	}

	public class TMRS232C : TMComm
	{
		/// <summary>
		/// RS232CボードID
		/// </summary>
		public short Port{get;set;}

		/// <summary>
		/// 通信速度
		/// </summary>
		public TMBaudRate BaudRate { get; set; }

		/// <summary>
		/// 通信形式
		/// </summary>
		public TMFormat Format { get; set; }

		/// <summary>
		/// フロー制御
		/// </summary>
		public TMHandShake HandShake { get; set; }

		public TMRS232C()
		{
			Port = 1;
			BaudRate = TMBaudRate.Baud_9600;
			Format = TMFormat.BIT_8None;
			HandShake = TMHandShake.None;
		}

		/// <summary>
		/// Unlike RS232C, the enums are written as their integer values, so the text depends on how
		/// TMBaudRate, TMFormat and TMHandShake are numbered.
		/// </summary>
		public override string MakeConnectionString()
		{
			return string.Format("{0},{1},{2},{3}", Port, (int)BaudRate, (int)Format, (int)HandShake);
		}
	}

	public class TMUsb : TMComm
	{
		/// <summary>
		/// USBボードのID
		/// </summary>
		public int ID { get; set; }

		public TMUsb()
		{
			ID = 1;
		}

		public override string MakeConnectionString()
		{
			return ID.ToString();
		}
	}

	public class TMVXI11 : TMComm
	{
		/// <summary>
		/// VXI-11ボードのIPアドレス
		/// </summary>
		public string Address { get; set; }

		public TMVXI11()
		{
			Address = "192.168.168.100";
		}

		public override string MakeConnectionString()
		{
			return Address;
		}
	}

	public class Ethernet : TMComm
	{
		/// <summary>
		/// イーサネットのIP
		/// </summary>
		public string Host { get; set; }
		/// <summary>
		/// イーサネットのポート番号
		/// </summary>
		public ushort Port { get; set; }

		public Ethernet()
		{
			Host = "192.168.168.100";
			Port = 10001;
		}

		/// <summary>
		/// Example: host h and port 10001 give h,10001.
		/// </summary>
		public override string MakeConnectionString()
		{
			return string.Format("{0},{1}", Host, Port);
		}
	}
}
