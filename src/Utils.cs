/*
 * Holds the add-in's settings in static fields, loads and saves them through one registry key
 * under the current user, and wraps a native GPS library that starts and stops a receiver, lists
 * serial ports and reports the last fix. Helpers jitter, compare and check fixes and send a fix to
 * a web address as a GET query. LoadRegistry and SaveRegistry share DoRegistry, so each setting's
 * name and type are listed once for both directions.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Net;
using System.Runtime.InteropServices;
using System.Web;

namespace NavPC
{
  public class Utils
  {
    /// <summary>
    /// The add-in's settings, as last loaded from or to be saved to its registry key; these values
    /// are the defaults for those the key lacks.
    /// </summary>
    public static int     m_intUpdateGPS      = 1;
    public static string  m_strGPSComPort     = "COM3";
    public static bool    m_boolEnableCenter  = true;
    public static bool    m_boolEnableTrace   = true;
    public static int     m_intUploadData     = 10;
    public static string  m_strUploadURL      = "http://www.navhost.example/pv/where/data.asp";
    public static double  m_dSavedLatitude    = 47.63985;
    public static double  m_dSavedLongitude   = -122.13028;
    public static double  m_dSavedAltitude    = 32d;

    /// <summary>
    /// Native entry points that take a COM port name such as m_strGPSComPort's "COM3"; the meaning
    /// of their int results is defined by the native library.
    /// </summary>
    [DllImport("gpsdll.dll")]
    public static extern int StartGPS(string pszComPort);

    [DllImport("gpsdll.dll")]
    public static extern int StopGPS();

    /// <summary>
    /// GetSerialPorts hands each SerialPortInfo it reports to this delegate.
    /// </summary>
    public delegate void GetSerialPortsCallbackDelegate(SerialPortInfo oSerialPortInfo);

	[DllImport("gpsdll.dll")]
	public static extern int GetSerialPorts(GetSerialPortsCallbackDelegate oGetSerialPortsCallback);
	
    /// <summary>
    /// ByValTStr fields are fixed-size character buffers stored inside the struct, so their
    /// SizeConst values and the field order must match the native layout exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] 
    public struct SerialPortInfo
    {
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strDevPath;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5  )] public string strPortName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64 )] public string strFriendlyName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64 )] public string strPortDesc;
      public bool bUsbDevice;
    }

    /// <summary>
    /// Returned by value from native code, so its field order and types must match the native
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] 
    public struct GPSPosition
    { 
      public double dLatitude;
      public double dLongitude;
      public double dBearing;
      public double dSpeed;
      public ushort wFixYear;
      public ushort wFixMonth;
      public ushort wFixDay;
      public ushort wFixHour;
      public ushort wFixMinute;
      public ushort wFixSecond;
      public ushort nSatellites;
      public double dAntennaAltitude;
      public ushort wQualityIndicator;
    }
    
    [DllImport("gpsdll.dll")]
    public static extern GPSPosition GetLastKnownGPSPosition();
    
    /// <summary>
    /// Each offset is the difference of two values in [0,1), which lies in (-1,1), so latitude and
    /// longitude move under 0.0005 degrees and altitude under 0.5.
    /// </summary>
    public static GPSPosition GetRandomGPSPosition(GPSPosition oPos)
    {
      Random oRandom = new Random();

      // For example, draws of 0.7 and 0.2 give 0.5 * 0.0005 = +0.00025 added to the latitude.
      oPos.dLatitude         = oPos.dLatitude         + (oRandom.NextDouble() - oRandom.NextDouble()) * 0.0005;
      oPos.dLongitude        = oPos.dLongitude        + (oRandom.NextDouble() - oRandom.NextDouble()) * 0.0005;
      oPos.dAntennaAltitude  = oPos.dAntennaAltitude  + (oRandom.NextDouble() - oRandom.NextDouble()) * 0.5;
     
      return oPos;
    }

    /// <summary>
    /// Compares exactly, without tolerance, and ignores fix time, satellite count and quality, so
    /// two fixes at one place, heading and speed but different times count as equal.
    /// </summary>
    public static bool PositionsEqual(GPSPosition oPos1, GPSPosition oPos2)
    {
      return (oPos1.dLatitude        == oPos2.dLatitude        &&
              oPos1.dLongitude       == oPos2.dLongitude       &&
              oPos1.dAntennaAltitude == oPos2.dAntennaAltitude &&
              oPos1.dBearing         == oPos2.dBearing         &&
              oPos1.dSpeed           == oPos2.dSpeed);
    }

    /// <summary>
    /// A latitude or longitude of exactly 0 counts as no fix, so a point on the equator or the
    /// prime meridian is also reported invalid.
    /// </summary>
    public static bool PositionValid(GPSPosition oPos)
    {
      return (oPos.dLatitude != 0 && oPos.dLongitude != 0);
    }

    public static void UploadGPSData(string strUploadURL, GPSPosition oGPSPosition, string strComment)
    {
      try
      {
        // The invariant culture keeps '.' as the decimal separator, so 47.63985 goes out as
        // "47.63985"; only the comment is URL-encoded.
        string strURL = string.Format(CultureInfo.InvariantCulture, "{0}?LAT={1}&LONG={2}&ALT={3}&BEARING={4}&SPEED={5}&COMMENT={6}",
                          strUploadURL,
                          oGPSPosition.dLatitude,
                          oGPSPosition.dLongitude,
                          oGPSPosition.dAntennaAltitude,
                          oGPSPosition.dBearing,
                          oGPSPosition.dSpeed,
                          HttpUtility.UrlEncode(strComment));                                          
          
        // The response body is read to the end and discarded.
        using (WebClient  w 				= new WebClient())
        using (Stream     s 				= w.OpenRead(strURL))
        using (StreamReader  sr            = new StreamReader(s))
        sr.ReadToEnd();
      }
      catch (Exception e)
      {
        // Any failure, such as a network or HTTP error, passes on to the caller.
        throw e;
      }
    }

    private static void DoRegistry(bool bSave)
    {
      string strKEY_ADDIN              = @"Software\Microsoft\MapPoint\AddIns\NavPC.Connect";

      // Opens the key, creating it first if it is absent, for both loading and saving.
      RegistryKey rKey                 = Registry.CurrentUser.CreateSubKey(strKEY_ADDIN);
      
      // The settings dialog and the reading thread both load and save the settings.
      lock (typeof(Utils))
      {
        // Each call returns either the loaded value or, when saving, the unchanged field, so the
        // same assignment serves both directions.
        m_intUpdateGPS      = (int)    DoRegistryValue(rKey, bSave, "UpdateGPS",      m_intUpdateGPS);
        m_strGPSComPort     = (string) DoRegistryValue(rKey, bSave, "GPSComPort",     m_strGPSComPort);
        m_boolEnableCenter  = (bool)   DoRegistryValue(rKey, bSave, "EnableCenter",   m_boolEnableCenter);
        m_boolEnableTrace   = (bool)   DoRegistryValue(rKey, bSave, "EnableTrace",    m_boolEnableTrace);
        m_intUploadData     = (int)    DoRegistryValue(rKey, bSave, "UploadData",     m_intUploadData);
        m_strUploadURL      = (string) DoRegistryValue(rKey, bSave, "UploadURL",      m_strUploadURL);
        m_dSavedLatitude    = (double) DoRegistryValue(rKey, bSave, "SavedLatitude",  m_dSavedLatitude);
        m_dSavedLongitude   = (double) DoRegistryValue(rKey, bSave, "SavedLongitude", m_dSavedLongitude);
        m_dSavedAltitude    = (double) DoRegistryValue(rKey, bSave, "SavedAltitude",  m_dSavedAltitude);
      }
      rKey.Close();
    }

    /// <summary>
    /// Writes oValue to the key as text, or reads it back as oValue's type, oValue being the default.
    /// G17 writes a double with all its digits, so a saved position reads back equal.
    /// </summary>
    private static object DoRegistryValue(RegistryKey rKey, bool bSave, string strName, object oValue)
    {
      if (bSave)
      {
        // Every type is stored as a string; 10 becomes "10" and true becomes "True".
        rKey.SetValue(strName, string.Format(CultureInfo.InvariantCulture, "{0:G17}", oValue));
        return oValue;
      }
      // A missing value yields the default itself, and stored text converts back to the default's
      // type, so "True" reads as true; text that cannot be parsed makes the conversion throw.
      return Convert.ChangeType(rKey.GetValue(strName, oValue), oValue.GetType(), CultureInfo.InvariantCulture);
    }

    public static void LoadRegistry()
    {
      DoRegistry(false);
    }

    public static void SaveRegistry()
    {
      DoRegistry(true);
    }
  }
}
