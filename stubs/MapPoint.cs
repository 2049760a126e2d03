// Stand-in for the host map program's object model (MapPoint), which can't run here: only what the
// add-in calls and what the start example and the tests read back.
using System.Collections.Generic;

namespace MapPoint
{
  public enum GeoUnits { geoMiles, geoKilometers }

  public class Location
  {
    public double Latitude, Longitude, Altitude;

    public override string ToString()
    {
      return Latitude + ", " + Longitude;
    }
  }

  public class Pushpin
  {
    internal Map m_oMap;
    internal Location m_oLocation;
    public string Name;
    public int Symbol;

    /// <summary>Moving the pin marks the map as edited.</summary>
    public Location Location
    {
      get { return m_oLocation; }
      set { m_oLocation = value; m_oMap.Saved = false; }
    }
  }

  public class Shape
  {
    public Location Begin, End;
  }

  public class Shapes : List<Shape>
  {
    public Shape AddLine(Location oBegin, Location oEnd)
    {
      Add(new Shape { Begin = oBegin, End = oEnd });
      return this[Count - 1];
    }
  }

  public class Map
  {
    public List<Pushpin> Pushpins = new List<Pushpin>();
    public Shapes Shapes = new Shapes();
    public bool Saved = true;
    /// <summary>The centre of the map.</summary>
    public Location Location = new Location();
    public double Altitude = 100;

    public Location GetLocation(double dLatitude, double dLongitude, double dAltitude)
    {
      return new Location { Latitude = dLatitude, Longitude = dLongitude, Altitude = dAltitude };
    }

    /// <summary>Adding a pin marks the map as edited.</summary>
    public Pushpin AddPushpin(Location oLocation, string strName)
    {
      Pushpins.Add(new Pushpin { m_oMap = this, m_oLocation = oLocation, Name = strName });
      Saved = false;
      return Pushpins[Pushpins.Count - 1];
    }
  }

  public class Command
  {
    public string DisplayName, MethodName;
    public object Target;
  }

  public class _Application
  {
    public GeoUnits Units = GeoUnits.geoMiles;
    public Map ActiveMap = new Map();
    public List<Command> Commands = new List<Command>();

    public void AddCommand(string strDisplayName, string strMethodName, object oTarget)
    {
      Commands.Add(new Command { DisplayName = strDisplayName, MethodName = strMethodName, Target = oTarget });
    }

    public void RemoveCommands(object oTarget)
    {
      Commands.RemoveAll(o => o.Target == oTarget);
    }

    /// <summary>Runs a command as its menu item does; false when no command has that name.</summary>
    public bool RunCommand(string strDisplayName)
    {
      Command oCommand = Commands.Find(o => o.DisplayName == strDisplayName);
      if (oCommand != null)
      {
        oCommand.Target.GetType().GetMethod(oCommand.MethodName).Invoke(oCommand.Target, null);
      }
      return oCommand != null;
    }
  }
}
