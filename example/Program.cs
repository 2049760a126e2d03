// The start: does the host program's part for the add-in, on the MapPoint stand-in. A line naming a
// command runs it as its menu item does; an empty line prints the map; the end of input unloads.
using System;
using Extensibility;
using MapPoint;

namespace NavPC
{
  public class Program
  {
    [STAThread]
    public static void Main()
    {
      _Application oApplication = new _Application();
      Connect oConnect = new Connect();
      Array custom = new object[0];
      oConnect.OnConnection(oApplication, ext_ConnectMode.ext_cm_AfterStartup, null, ref custom);
      foreach (Command oCommand in oApplication.Commands)
      {
        Console.WriteLine("Command: " + oCommand.DisplayName);
      }

      string strLine;
      while ((strLine = Console.ReadLine()) != null)
      {
        Map oMap = oApplication.ActiveMap;
        if (strLine == "")
        {
          foreach (Pushpin oPushpin in oMap.Pushpins.ToArray())
          {
            Console.WriteLine("Pin " + oPushpin.Name + ": " + oPushpin.Location);
          }
          Console.WriteLine("Centre: " + oMap.Location + "; altitude: " + oMap.Altitude + "; saved: " + oMap.Saved + "; lines: " + oMap.Shapes.Count);
        }
        else if (!oApplication.RunCommand(strLine))
        {
          Console.WriteLine("No command " + strLine);
        }
      }
      oConnect.OnDisconnection(ext_DisconnectMode.ext_dm_UserClosed, ref custom);
    }
  }
}
