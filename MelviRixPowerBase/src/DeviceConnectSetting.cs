/*
 * Holds the connection and identity settings for one device, serialized through DataContract, with
 * a constructor that supplies defaults, a partial copy and a field-by-field equality check.
 */
using System.Runtime.Serialization;
using MelviRix.Osci;

namespace MelviRix.Power.Base
{
  [DataContract()]
  public class DeviceConnectSetting
  {

    [DataMember()]
    public OsciDeviceType DevType { get; set; }
    [DataMember()]
    public string HostName { get; set; }
    [DataMember()]
    public int PortNo { get; set; }
    [DataMember()]
    public string UserName { get; set; }
    [DataMember()]
    public string UserId { get; set; }
    [DataMember()]
    public string Password { get; set; }

    [DataMember()]
    public string DevModel { get; set; }

    [DataMember()]
    public string FirmVersion { get; set; }

    [DataMember()]
    public string SerialNo { get; set; }



    /// <summary>
    /// Has no DataMember attribute, so a DataContractSerializer leaves it out when writing and
    /// reading.
    /// </summary>
    public string HistoryFilePath { get; set; } = "";
    public DeviceConnectSetting()
    {
      DevType = OsciDeviceType.DL850;
      HostName = "192.168.0.100";
      PortNo = 34434;
      UserName = "admin";
      UserId = "";
      Password = "";
      DevModel = "";
      FirmVersion = "";
      SerialNo = "";
      HistoryFilePath = "";
    }

    public DeviceConnectSetting Clone()
    {
      // Copies only the six connection fields. DevModel, FirmVersion, SerialNo and HistoryFilePath
      // of the copy keep the constructor's empty strings.
      return new DeviceConnectSetting
      {
        DevType = this.DevType,
        HostName = this.HostName,
        PortNo = this.PortNo,
        UserName = this.UserName,
        UserId = this.UserId,
        Password = this.Password
      };
    }

    public bool CompareTo(DeviceConnectSetting setting)
    {
      // Returns true only when all eight listed fields match. FirmVersion and HistoryFilePath are
      // not compared, and a null setting throws.
      return (this.DevType == setting.DevType && this.HostName == setting.HostName && this.PortNo == setting.PortNo && this.UserName == setting.UserName &&
              this.UserId == setting.UserId && this.Password == setting.Password && this.DevModel == setting.DevModel && this.SerialNo == setting.SerialNo);
    }
  }
}
