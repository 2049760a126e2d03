// Stand-in for the add-in interface (Extensibility) through which the host program loads and
// unloads its add-ins: only the members that the add-in and the start example use.
using System;

namespace Extensibility
{
  public enum ext_ConnectMode { ext_cm_AfterStartup }

  public enum ext_DisconnectMode { ext_dm_UserClosed }

  public interface IDTExtensibility2
  {
    void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom);
    void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom);
  }
}
