/* Stand-in for gpsdll, the GPS receiver library, in the layouts that Utils.cs declares. The receiver
   on a port is a device: its stand-in is the file of that name in the folder $GPSDLL_PORTS, and the
   NMEA 0183 sentences appended to that file are what it sends. */
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
  double dLatitude, dLongitude, dBearing, dSpeed;
  unsigned short wFixYear, wFixMonth, wFixDay, wFixHour, wFixMinute, wFixSecond, nSatellites;
  double dAntennaAltitude;
  unsigned short wQualityIndicator;
} GPSPosition;

typedef struct {
  char strDevPath[256], strPortName[5], strFriendlyName[64], strPortDesc[64];
  int bUsbDevice;
} SerialPortInfo;

static GPSPosition g_oPosition;
static pthread_mutex_t g_oMutex = PTHREAD_MUTEX_INITIALIZER;
static pthread_t g_oThread;
static FILE *g_pFile;
static volatile int g_bRunning;

static const char *PortsFolder(void)
{
  return getenv("GPSDLL_PORTS") ? getenv("GPSDLL_PORTS") : ".";
}

/* NMEA's ddmm.mmmm and its hemisphere as signed degrees */
static double Degrees(const char *pszValue, const char *pszHemisphere)
{
  double d = atof(pszValue);
  int intDegrees = (int) (d / 100);
  d = intDegrees + (d - intDegrees * 100) / 60;
  return (*pszHemisphere == 'S' || *pszHemisphere == 'W') ? -d : d;
}

static void ParseSentence(char *pszLine)
{
  char *f[24] = { pszLine };
  int n = 1;
  pszLine[strcspn(pszLine, "\r\n")] = 0;
  for (char *p = pszLine; *p && n < 24; p++)
    if (*p == ',' || *p == '*') { *p = 0; f[n++] = p + 1; }
  if (n < 10 || pszLine[0] != '$' || strlen(pszLine) != 6) return;
  pthread_mutex_lock(&g_oMutex);
  if (!strcmp(pszLine + 3, "GGA")) {
    sscanf(f[1], "%2hu%2hu%2hu", &g_oPosition.wFixHour, &g_oPosition.wFixMinute, &g_oPosition.wFixSecond);
    g_oPosition.dLatitude = Degrees(f[2], f[3]);
    g_oPosition.dLongitude = Degrees(f[4], f[5]);
    g_oPosition.wQualityIndicator = atoi(f[6]);
    g_oPosition.nSatellites = atoi(f[7]);
    g_oPosition.dAntennaAltitude = atof(f[9]);
  } else if (!strcmp(pszLine + 3, "RMC")) {
    g_oPosition.dSpeed = atof(f[7]);
    g_oPosition.dBearing = atof(f[8]);
    if (sscanf(f[9], "%2hu%2hu%2hu", &g_oPosition.wFixDay, &g_oPosition.wFixMonth, &g_oPosition.wFixYear) == 3)
      g_oPosition.wFixYear += 2000;
  }
  pthread_mutex_unlock(&g_oMutex);
}

static void ReadLines(void)
{
  char szLine[512];
  while (fgets(szLine, sizeof szLine, g_pFile))
    ParseSentence(szLine);
  clearerr(g_pFile);
}

static void *ReadPort(void *pArg)
{
  for (; g_bRunning; usleep(100000))
    ReadLines();
  return NULL;
}

int StopGPS(void)
{
  if (g_pFile) {
    g_bRunning = 0;
    pthread_join(g_oThread, NULL);
    fclose(g_pFile);
    g_pFile = NULL;
  }
  return 0;
}

int StartGPS(const char *pszComPort)
{
  char szPath[1024];
  StopGPS();
  snprintf(szPath, sizeof szPath, "%s/%s", PortsFolder(), pszComPort);
  if (!(g_pFile = fopen(szPath, "r")))
    return 1;
  memset(&g_oPosition, 0, sizeof g_oPosition);
  ReadLines(); /* what was sent before the port was opened is there at once */
  g_bRunning = 1;
  pthread_create(&g_oThread, NULL, ReadPort, NULL);
  return 0;
}

GPSPosition GetLastKnownGPSPosition(void)
{
  pthread_mutex_lock(&g_oMutex);
  GPSPosition oPosition = g_oPosition;
  pthread_mutex_unlock(&g_oMutex);
  return oPosition;
}

/* Calls the callback once for each port file; returns how many there are. */
int GetSerialPorts(void (*pCallback)(SerialPortInfo))
{
  DIR *pDir = opendir(PortsFolder());
  struct dirent *pEntry;
  int n = 0;
  while (pDir && (pEntry = readdir(pDir))) {
    SerialPortInfo oInfo = { 0 };
    if (pEntry->d_name[0] == '.')
      continue;
    snprintf(oInfo.strDevPath, sizeof oInfo.strDevPath, "%s/%s", PortsFolder(), pEntry->d_name);
    snprintf(oInfo.strPortName, sizeof oInfo.strPortName, "%s", pEntry->d_name);
    snprintf(oInfo.strFriendlyName, sizeof oInfo.strFriendlyName, "GPS receiver (%s)", oInfo.strPortName);
    strcpy(oInfo.strPortDesc, "NMEA sentences from a file");
    pCallback(oInfo);
    n++;
  }
  if (pDir)
    closedir(pDir);
  return n;
}
