using System;
using System.Resources;
using Extensibility;
using System.Runtime.InteropServices;
using MapPoint;
using System.Threading;
using Microsoft.Win32;

namespace NavPC
{
	/// <summary>
	///   The object for implementing an Add-in.
	/// </summary>
	/// <seealso class='IDTExtensibility2' />
	 
	[Guid("C48BC134-1AD3-4A4C-B3DE-EA02D16803B1")]
	[ProgId("NavPC.Connect")]
	public class Connect : IDTExtensibility2
	{
		private MapPoint._Application m_oApplication;
		private object m_oAddInInstance;
		private Thread m_threadMain;

		private int		m_intUpdateGPS		= 1;
		private string	m_strGPSComPort		= "COM3";
		private bool	m_boolEnableCenter	= true;
		private bool	m_boolEnableTrace	= true;
		private int		m_intUploadData		= 10;
		private string	m_strUploadURL		= "http://www.navhost.example/pv/where/data.asp";
		private double	m_dSavedLatitude	= 47.63985;
		private double	m_dSavedLongitude	= -122.13028;
		private double	m_dSavedAltitude	= 32d;
		private bool	m_bFirstLoop		= true;
		private bool	m_bFirstCenter		= true;

		private Pushpin m_oGPSIcon			= null;

		/// <summary>
		///   Implements the constructor for the Add-in object.
		///   Place your initialization code within this method.
		/// </summary>
		public Connect()
		{
		}

		/// <summary>
		///      Implements the OnConnection method of the IDTExtensibility2 interface.
		///      Receives notification that the Add-in is being loaded.
		/// </summary>
		/// <param term='application'>
		///      Root object of the host application.
		/// </param>
		/// <param term='addInInst'>
		///      Object representing this Add-in.
		/// </param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			m_oApplication = (_Application) application;
			m_oAddInInstance = addInInst;
			// The reading thread starts before the menu command is registered.
			ThreadMainStart();
			// Commands from an earlier load are removed so the menu item is not duplicated.
			m_oApplication.RemoveCommands(this);
			m_oApplication.AddCommand("Configure NavPC","DoConfigure",this);
		}

		/// <summary>
		///     Implements the OnDisconnection method of the IDTExtensibility2 interface.
		///     Receives notification that the Add-in is being unloaded.
		/// </summary>
		/// <param term='disconnectMode'>
		///      Describes how the Add-in is being unloaded.
		/// </param>
		/// <param term='custom'>
		///      Array of parameters that are host application specific.
		/// </param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
			// The thread is stopped before m_oApplication is cleared, so UpdateMap does not run
			// against a released application.
			ThreadMainStop();
			if (m_oApplication != null)
			{
				m_oApplication.RemoveCommands(this);
				m_oApplication = null;
			}
		}
		
		/// <summary>
		///      Implements the OnAddInsUpdate method of the IDTExtensibility2 interface.
		///      Receives notification that the collection of Add-ins has changed.
		/// </summary>
		/// <param term='custom'>
		///      Array of parameters that are host application specific.
		/// </param>
		/// <seealso class='IDTExtensibility2' />
		public void OnAddInsUpdate(ref Array custom)
		{
		}


		/// <summary>
		///      Implements the OnStartupComplete method of the IDTExtensibility2 interface.
		///      Receives notification that the application is loaded.
		/// </summary>
		/// <param term='custom'>
		///      Array of parameters that are host application specific.
		/// </param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
		}

		/// <summary>
		///      Implements the OnBeginShutdown method of the IDTExtensibility2 interface.
		///      Receives notification that the application is being unloaded.
		/// </summary>
		/// <param term='custom'>
		///      Array of parameters that are host application specific.
		/// </param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
		}

		public void DoConfigure()
		{
			FormConfig formConfig = new FormConfig();
			if(System.Windows.Forms.DialogResult.OK==formConfig.ShowDialog())
			{
				ThreadMainStart();
			}
		}

		private void ThreadMainStart()
		{
			// Stopping any running thread first ensures only one reader owns the serial port at a
			// time.
			ThreadMainStop();
			m_threadMain = new Thread(new ThreadStart(ThreadMain));
			if(m_threadMain!=null)
			{
				m_threadMain.Start();
			}
		}

		private void ThreadMainStop()
		{
			if(m_threadMain!=null)
			{
				m_threadMain.Interrupt();
				// Join waits until ThreadMain has run StopGPS, so a new thread can reopen the
				// port.
				m_threadMain.Join();
				m_threadMain = null;
			}
		}

		private void LoadRegistry()
		{
			Utils.LoadRegistry();

			m_intUpdateGPS = Utils.m_intUpdateGPS;

			m_strGPSComPort = Utils.m_strGPSComPort;
		
			m_boolEnableCenter = Utils.m_boolEnableCenter;
		
			m_boolEnableTrace = Utils.m_boolEnableTrace;
		
			m_intUploadData = Utils.m_intUploadData;
			
			m_strUploadURL = Utils.m_strUploadURL;

			m_dSavedLatitude = Utils.m_dSavedLatitude;
			
			m_dSavedLongitude = Utils.m_dSavedLongitude;
			
			m_dSavedAltitude = Utils.m_dSavedAltitude;
		}

		private void ThreadMain()
		{
			string strOpenedCom = null;
			Utils.GPSPosition oGPSPreviousPosition = new Utils.GPSPosition();
			Utils.GPSPosition oGPSCurrentPosition = new Utils.GPSPosition();

			m_bFirstLoop = true;
			m_bFirstCenter = true;

			LoadRegistry();

			// Use the last known position as the current position,
			// thus avoiding some red dancing.
			oGPSCurrentPosition.dLatitude = m_dSavedLatitude;
			oGPSCurrentPosition.dLongitude = m_dSavedLongitude;
			oGPSCurrentPosition.dAntennaAltitude = m_dSavedAltitude;
			Utils.GPSPosition oGPSValidPosition = oGPSCurrentPosition;
			long ticksUpload = 0;
			
			try
			{
				// The loop ends only when OnDisconnection clears m_oApplication or when the thread
				// is interrupted during Sleep.
				while(m_oApplication!=null)
				{
					long ticksStart = System.DateTime.Now.Ticks;

					// The port is reopened only when the configured port differs from the one
					// already open; a failed start leaves strOpenedCom unchanged, so opening is
					// retried on each pass.
					if(m_strGPSComPort!=strOpenedCom)
					{
						if(Utils.StartGPS(m_strGPSComPort)==0)
						{
							strOpenedCom = m_strGPSComPort;
						}
					}

					if(m_strGPSComPort==strOpenedCom)
					{
						// On the first pass the previous position is the saved position, so a fix
						// equal to it does not redraw the map.
						oGPSPreviousPosition = oGPSCurrentPosition;
						oGPSCurrentPosition = Utils.GetLastKnownGPSPosition();
						// The map is touched only when the fix is valid and has moved, so a
						// stationary receiver causes no map updates.
						if(Utils.PositionValid(oGPSCurrentPosition) && !Utils.PositionsEqual(oGPSCurrentPosition, oGPSPreviousPosition))
						{
							UpdateMap(oGPSCurrentPosition);
						}
						if(Utils.PositionValid(oGPSCurrentPosition))
						{
							oGPSValidPosition = oGPSCurrentPosition;
							if(m_intUploadData>0 && ticksStart-ticksUpload>=m_intUploadData*TimeSpan.TicksPerSecond)
							{
								ticksUpload = ticksStart;
								try
								{
									Utils.UploadGPSData(m_strUploadURL, oGPSCurrentPosition, "NavPC");
								}
								// A failed upload must not end the thread, and with it the host.
								catch (Exception e) when (!(e is ThreadInterruptedException))
								{
									// An interrupt during the upload arrives wrapped in a WebException and must
									// still end the loop.
									if(e.InnerException is ThreadInterruptedException)
									{
										throw e.InnerException;
									}
									System.Diagnostics.Trace.WriteLine("Upload failed: " + e.Message);
								}
							}
						}
					}

					// Settings are reloaded every pass so that changes are picked up without
					// restarting the thread.
					LoadRegistry();

					// With an interval of zero or less the loop does not sleep and polls
					// continuously.
					if(m_intUpdateGPS>0)
					{
						int intSleepTime = m_intUpdateGPS * 1000;
						long ticksEnd = System.DateTime.Now.Ticks;
						long msDuration = (ticksEnd - ticksStart) / TimeSpan.TicksPerMillisecond;
						// Subtracting the time spent in this pass keeps passes close to
						// m_intUpdateGPS seconds apart; e.g. 1000 ms interval minus 350 ms of work
						// sleeps 650 ms, and work longer than the interval sleeps 0 rather than a
						// negative value.
						intSleepTime = (int) Math.Max(intSleepTime - msDuration, 0);
						Thread.Sleep(intSleepTime);
					}
				}
			}
			catch (ThreadInterruptedException)
			{
				System.Diagnostics.Trace.WriteLine("Exiting ThreadMain's main loop...");
			}
			// The GPS is stopped whichever way the loop ends, including by interrupt.
			Utils.StopGPS();
			// The next start begins from the last valid fix.
			Utils.m_dSavedLatitude = oGPSValidPosition.dLatitude;
			Utils.m_dSavedLongitude = oGPSValidPosition.dLongitude;
			Utils.m_dSavedAltitude = oGPSValidPosition.dAntennaAltitude;
			Utils.SaveRegistry();
		}

		private void UpdateMap(Utils.GPSPosition oGPSPosition)
		{
			GeoUnits oCurrentGPSUnit	= m_oApplication.Units;
			Location oPreviousLocation	= null;
			Location oCurrentLocation	= null;
			Map oMap					= null;

			oMap = m_oApplication.ActiveMap;
			if(oMap!=null)
			{
				oPreviousLocation = m_bFirstLoop ? null : m_oGPSIcon.Location;
				oCurrentLocation = oMap.GetLocation(oGPSPosition.dLatitude, oGPSPosition.dLongitude, oMap.Altitude);
				if(oCurrentLocation!=null)
				{
					bool bEdited;
					if(m_bFirstLoop)
					{
						// The pin is created only on the first successful location; later passes
						// move this same pushpin instead of adding new ones.
						bEdited = oMap.Saved;
						m_oGPSIcon = oMap.AddPushpin(oCurrentLocation, "Start");
						m_oGPSIcon.Symbol = 65;
						// Restoring Saved keeps moving the GPS pin from flagging the user's map as
						// edited, so the host does not prompt to save on close.
						oMap.Saved = bEdited;
					}
					else
					{
						bEdited = oMap.Saved;
						m_oGPSIcon.Location = oCurrentLocation;
						if(m_boolEnableTrace)
						{
							oMap.Shapes.AddLine(oPreviousLocation, oCurrentLocation);
						}
						oMap.Saved = bEdited;
					}
					if(m_boolEnableCenter)
					{
						bEdited = oMap.Saved;
						oMap.Location = oCurrentLocation;
						// The zoom altitude is set only on the first centring after centring is
						// enabled, so a zoom the user picks afterwards is kept until centring is
						// turned off and on again.
						if(m_bFirstCenter)
						{
							m_bFirstCenter = false;
							switch(oCurrentGPSUnit)
							{
								case GeoUnits.geoMiles:
									oMap.Altitude = 2d;
									break;
								case GeoUnits.geoKilometers:
									oMap.Altitude = 3.218;
									break;
							}
						}
						oMap.Saved = bEdited;
					}
					else
					{
						// Re-arming the first-centre flag means the next time centring is enabled
						// the map zooms again.
						m_bFirstCenter = true;
					}
					m_bFirstLoop = false;
				}
			}
		}
	}
}
