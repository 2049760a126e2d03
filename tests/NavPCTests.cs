/*
 * Runs the add-in end to end. Each test writes GGA sentences into files named after ports in a
 * temporary directory that GPSDLL_PORTS points to, loads the add-in into an _Application, and
 * polls the map, the registry key or a local TCP listener. xUnit builds a new instance for each
 * test, so the constructor resets the key and Dispose unloads and deletes the directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using MapPoint;
using Microsoft.Win32;
using NavPC;
using Xunit;

// One class, so that the tests, which share the registry key and gpsdll, run one at a time.
public class NavPCTests : IDisposable
{
  const string strKEY_ADDIN = @"Software\Microsoft\MapPoint\AddIns\NavPC.Connect";
  string m_strPorts = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
  _Application m_oApplication = new _Application();
  Connect m_oConnect = new Connect();
  Array m_custom = new object[0];

  public NavPCTests()
  {
    Environment.SetEnvironmentVariable("GPSDLL_PORTS", m_strPorts);
    // Passing false lets the delete go through when the key is missing. Save then writes the
    // baseline every test starts from: centring on, trace off, no upload, on COM3.
    Registry.CurrentUser.DeleteSubKeyTree(strKEY_ADDIN, false);
    Utils.m_dSavedLatitude = 1;
    Save(true, false, 0);
  }

  public void Dispose()
  {
    Unload();
    // The upload test sets a culture for every new thread, and clearing it here keeps that culture
    // out of later tests.
    CultureInfo.DefaultThreadCurrentCulture = null;
    Directory.Delete(m_strPorts, true);
  }

  static void Save(bool bCenter, bool bTrace, int intUpload)
  {
    Utils.m_strGPSComPort = "COM3";
    Utils.m_boolEnableCenter = bCenter;
    Utils.m_boolEnableTrace = bTrace;
    Utils.m_intUploadData = intUpload;
    Utils.SaveRegistry();
  }

  void Load() { m_oConnect.OnConnection(m_oApplication, ext_ConnectMode.ext_cm_AfterStartup, null, ref m_custom); }

  void Unload() { m_oConnect.OnDisconnection(ext_DisconnectMode.ext_dm_UserClosed, ref m_custom); }

  /// <summary>The receiver on strPort sends a fix at strLatitude (ddmm.mmm) north, 11° east.</summary>
  void Send(string strLatitude, string strPort = "COM3")
  {
    // Latitude reads as degrees and minutes: 4830.000 is 48 + 30/60 = 48.5, and 01100.000 is 11.
    // The 10.0 is the altitude, and fix quality 1 marks the fix as valid.
    File.AppendAllText(Path.Combine(m_strPorts, strPort), "$GPGGA,120000," + strLatitude + ",N,01100.000,E,1,08,0.9,10.0,M,,M,,*00\n");
  }

  Map Map { get { return m_oApplication.ActiveMap; } }

  /// <summary>
  /// Returns 0 when there is no pin, so a wait for a latitude stays false until the first pin
  /// appears.
  /// </summary>
  double PinLatitude() { return Map.Pushpins.Count == 0 ? 0 : Map.Pushpins.Last().Location.Latitude; }

  static void WaitFor(Func<bool> oCondition)
  {
    // Polls up to 50 times at 100 ms each, about 5 s, then asserts once more so that a timeout
    // fails the test.
    for (int i = 0; i < 50 && !oCondition(); i++) Thread.Sleep(100);
    Assert.True(oCondition());
  }

  [Fact]
  public void LoadRegistersTheCommandOnceAndUnloadStopsTheThread()
  {
    Load();
    Load();
    Assert.Equal("Configure NavPC", m_oApplication.Commands.Single().DisplayName);
    Send("4800.000");
    WaitFor(() => PinLatitude() == 48);
    Unload();
    Assert.Empty(m_oApplication.Commands);
    Send("4900.000");
    // The pin must not move to 49 after Unload, which shows the thread has stopped.
    Thread.Sleep(1500);
    Assert.Equal(48, PinLatitude());
  }

  [Fact]
  public void TrackingRetriesThePortIgnoresInvalidOrUnchangedFixesAndZoomsOnce()
  {
    Load();
    Thread.Sleep(300);
    // COM3 has no file at Load, so the thread must retry the port. The file then holds only a fix
    // with quality 0 and no position, which must place no pin.
    File.WriteAllText(Path.Combine(m_strPorts, "COM3"), "$GPGGA,120000,,,,,0,00,,,M,,M,,*00\n");
    Thread.Sleep(1500);
    Assert.Empty(Map.Pushpins);
    Send("4830.000");
    WaitFor(() => PinLatitude() == 48.5);
    MapPoint.Location oLocation = Map.Pushpins[0].Location;
    // The first fix puts the pin at 11° east, centres the map on 48.5 and zooms to altitude 2. The
    // map stays marked saved even though AddPushpin clears Saved.
    Assert.Equal(new object[] { 11d, 48.5, 2d, true }, new object[] { oLocation.Longitude, Map.Location.Latitude, Map.Altitude, Map.Saved });

    // An altitude set by the user must survive later fixes, because zooming happens only on the
    // first fix.
    Map.Altitude = 7;
    Send("4830.000");
    Thread.Sleep(1500);
    // An unchanged fix leaves the pin's Location object as it was, and the next new fix moves the
    // same pin instead of adding one.
    Assert.Same(oLocation, Map.Pushpins[0].Location);
    Send("4900.000");
    WaitFor(() => PinLatitude() == 49);
    Assert.Equal(new object[] { 1, 49d, 7d }, new object[] { Map.Pushpins.Count, Map.Location.Latitude, Map.Altitude });
  }

  [Fact]
  public void ConfigureOkSavesSettingsThatTheThreadUsesAndCancelSavesNothing()
  {
    Send("4800.000");
    Send("4900.000", "COM4");
    Load();
    WaitFor(() => PinLatitude() == 48);
    Configure(oForm =>
    {
      ComboBox oCombo = oForm.Controls.OfType<ComboBox>().Single();
      // The port list comes from the files that Send created, and it is sorted because their order
      // is not fixed.
      Assert.Equal(new[] { "COM3", "COM4" }, oCombo.Items.Cast<string>().OrderBy(s => s));
      oCombo.Text = "COM4";
      oForm.Controls.OfType<CheckBox>().First().Checked = false;
      oForm.AcceptButton.PerformClick();
    });
    Assert.Equal("False", Registry.CurrentUser.OpenSubKey(strKEY_ADDIN).GetValue("EnableCenter"));
    WaitFor(() => PinLatitude() == 49);
    // With centring off, the pin follows COM4 to 49 while the centre stays at 48.
    Assert.Equal(48, Map.Location.Latitude);

    Configure(oForm =>
    {
      oForm.Controls.OfType<ComboBox>().Single().Text = "COM3";
      oForm.CancelButton.PerformClick();
    });
    Assert.Equal("COM4", Registry.CurrentUser.OpenSubKey(strKEY_ADDIN).GetValue("GPSComPort"));
  }

  /// <summary>Runs "Configure NavPC" as its menu item does, and oAct in the dialog it opens.</summary>
  void Configure(Action<FormConfig> oAct)
  {
    // RunCommand does not return while the modal dialog is open, so a WinForms timer that ticks on
    // the dialog's message loop acts on it. Stopping the timer first makes it run only once. A
    // failure closes the dialog so that RunCommand returns, and the failure is asserted
    // afterwards.
    System.Windows.Forms.Timer oTimer = new System.Windows.Forms.Timer { Interval = 200 };
    Exception oFailure = null;
    oTimer.Tick += (o, e) =>
    {
      oTimer.Stop();
      FormConfig oForm = Application.OpenForms.OfType<FormConfig>().Single();
      try { oAct(oForm); } catch (Exception oException) { oFailure = oException; oForm.Close(); }
    };
    oTimer.Start();
    Assert.True(m_oApplication.RunCommand("Configure NavPC"));
    Assert.Null(oFailure);
  }

  [Fact]
  public void SettingsAreReadFromTheKeyAsTheirTypes()
  {
    RegistryKey rKey = Registry.CurrentUser.CreateSubKey(strKEY_ADDIN);
    rKey.SetValue("EnableCenter", "False");
    rKey.SetValue("UploadData", "5");
    rKey.SetValue("SavedLatitude", "-33.25");
    Utils.LoadRegistry();
    Assert.Equal(new object[] { false, 5, -33.25 }, new object[] { Utils.m_boolEnableCenter, Utils.m_intUploadData, Utils.m_dSavedLatitude });
  }

  [Fact]
  public void TraceDrawsALineFromThePreviousLocationOnlyWhenOn()
  {
    m_oApplication.Units = GeoUnits.geoKilometers;
    Save(true, true, 0);
    Send("4800.000");
    Load();
    WaitFor(() => PinLatitude() == 48);
    Send("4900.000");
    WaitFor(() => Map.Shapes.Count == 1);
    // 3.218 is the zoom of 2 from the miles test, given in kilometres (2 × 1.609).
    Assert.Equal(new object[] { 48d, 49d, true, 3.218 }, new object[] { Map.Shapes[0].Begin.Latitude, Map.Shapes[0].End.Latitude, Map.Saved, Map.Altitude });

    Save(true, false, 0);
    // Gives the thread time to reload the settings with trace off before the next fix arrives.
    Thread.Sleep(1500);
    Send("5000.000");
    WaitFor(() => PinLatitude() == 50);
    Assert.Single(Map.Shapes);
  }

  [Fact]
  public void UploadSendsTheFixEveryIntervalAndAFailedUploadKeepsTracking()
  {
    // Port 0 lets the system pick a free port. The test reads each request line and never answers.
    TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
    oListener.Start();
    Utils.m_strUploadURL = "http://127.0.0.1:" + ((IPEndPoint) oListener.LocalEndpoint).Port + "/data.asp";
    Save(true, false, 1);
    Send("4830.000");
    // A decimal comma in the reading thread's culture must not reach the query.
    CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
    Load();
    try
    {
      for (int i = 0; i < 2; i++)
      {
        WaitFor(oListener.Pending);
        using (TcpClient oClient = oListener.AcceptTcpClient())
        {
          // An upload arrives every second, and each carries 48.5 with a decimal point even under
          // de-DE.
          Assert.StartsWith("GET /data.asp?LAT=48.5&LONG=11&ALT=10&BEARING=0&SPEED=0&COMMENT=NavPC ", new StreamReader(oClient.GetStream()).ReadLine(), StringComparison.Ordinal);
        }
      }
      // An upload still waiting for its answer must not keep Unload waiting.
      WaitFor(oListener.Pending);
      Thread oUnload = new Thread(Unload);
      oUnload.Start();
      // The third upload is left waiting, and Unload must still return within 5 s.
      Assert.True(oUnload.Join(5000));
    }
    finally
    {
      oListener.Stop();
    }
    Load();
    Send("4900.000");
    WaitFor(() => PinLatitude() == 49);
    // With the listener stopped the upload fails, yet the pin still reaches 49. Called directly,
    // UploadGPSData throws a WebException.
    Assert.Throws<WebException>(() => Utils.UploadGPSData(Utils.m_strUploadURL, new Utils.GPSPosition(), ""));
  }

  [Fact]
  public void StopSavesTheLastFixAndTheNextStartBeginsFromIt()
  {
    Load();
    Send("4807.038");
    WaitFor(() => Map.Pushpins.Count == 1);
    Unload();
    Utils.LoadRegistry();
    // Unload stored the last fix: 4807.038 gives 48 + 7.038/60 ≈ 48.1173, with longitude 11 and
    // altitude 10.
    Assert.Equal(new[] { Map.Pushpins[0].Location.Latitude, 11, 10 }, new[] { Utils.m_dSavedLatitude, Utils.m_dSavedLongitude, Utils.m_dSavedAltitude });

    m_oApplication = new _Application();
    Load();
    Thread.Sleep(1500);
    // COM3 still holds the stored fix, so the new map gets no pin until a different fix arrives.
    Assert.Empty(Map.Pushpins);
    Send("4900.000");
    WaitFor(() => PinLatitude() == 49);
  }

  [Fact]
  public void PositionRules()
  {
    Utils.GPSPosition oPos = new Utils.GPSPosition { dLatitude = 48, dLongitude = 11 };
    // GPSPosition is a value type, so oOther is a copy. Equality ignores the fix second but counts
    // speed.
    Utils.GPSPosition oOther = oPos;
    oOther.wFixSecond = 5;
    Assert.True(Utils.PositionValid(oPos) && Utils.PositionsEqual(oPos, oOther));
    oOther.dSpeed = 1;
    Assert.False(Utils.PositionsEqual(oPos, oOther));
    // A position whose latitude or longitude is zero is invalid.
    Assert.False(Utils.PositionValid(new Utils.GPSPosition { dLatitude = 48 }) || Utils.PositionValid(new Utils.GPSPosition { dLongitude = 11 }));
    Assert.InRange(Utils.GetRandomGPSPosition(oPos).dLatitude - 48, -0.0005, 0.0005);
  }
}
