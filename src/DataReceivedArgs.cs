using System;

namespace CordovaApp.Windows
{
  /// <summary>
  /// Data received from a logger: Address names the logger (for WiFi its remote IP string).
  /// </summary>
  public class DataReceivedArgs : EventArgs
  {
    private string _Address;
    private Byte[] _Data;

    public string Address { get { return _Address; } }
    public Byte[] Data { get { return _Data; } }

    public DataReceivedArgs(string Address, Byte[] Data)
    {
      _Address = Address;
      _Data = Data;
    }
  }
}
