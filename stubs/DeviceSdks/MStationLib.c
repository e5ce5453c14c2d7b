/* Stand-in for the device library MStationLib.dll (camera login, preview, alarm arming,
   thermometry, DVR search and playback): it answers as the library does with no device
   reachable. Only the functions the program calls, with the signatures of its DllImports. */
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#ifdef _WIN32
#include <objbase.h>
#define API __declspec(dllexport)
#define CALL __stdcall /* the DllImports leave the default, Winapi */
#define ALLOC CoTaskMemAlloc
#else
#define API
#define CALL
#define ALLOC malloc
#endif

typedef int BOOL; /* bool results cross as 4-byte Win32 BOOL */

static const char16_t no_device[] = u"no device answered";

/* Read with Marshal.PtrToStringAuto: UTF-16 on Windows, UTF-8 elsewhere. */
#ifdef _WIN32
static const wchar_t last_error[] = L"no device answered";
#else
static const char last_error[] = "no device answered";
#endif

/* An out string (LPWStr) is freed by the marshaller with CoTaskMemFree. */
static void answer(char16_t **msg)
{
    *msg = ALLOC(sizeof no_device);
    if (*msg) memcpy(*msg, no_device, sizeof no_device);
}

API int CALL CamLogin(const char *ip, int port, const char *account, const char *password, char16_t **msg)
{
    answer(msg);
    return -1;
}

API BOOL CALL CamLogout(int userId, char16_t **msg)
{
    answer(msg);
    return 0;
}

API const void *CALL CamGetLastErrorMessage(void) { return last_error; }

API int CALL CamStartAlarmer(int userId) { return -1; }

API BOOL CALL CamStopAlarmer(int alarmer) { return 0; }

API int CALL CamStartPreview(int userId, int channel, int streamType, void *wnd, char16_t **msg)
{
    answer(msg);
    return -1;
}

API BOOL CALL CamStopPreview(int previewer) { return 0; }

API BOOL CALL CamThermometryStart(int userId, char16_t **msg)
{
    answer(msg);
    return 0;
}

API BOOL CALL CamThermometryStop(int userId, char16_t **msg)
{
    answer(msg);
    return 0;
}

/* Fails, so readings is left as it was: no data. */
API BOOL CALL CamThermometryReadAll(int userId, char **readings) { return 0; }

API int CALL DVRLogin(const char *ip, int port, const char *account, const char *password, char **channels) { return -1; }

API BOOL CALL DVRLogout(int userId) { return 0; }

API BOOL CALL DVRFindVideos(int userId, int channel, const char *beginTime, const char *endTime, char **videos) { return 0; }

API int CALL DVRStartPlayVideo(int userId, void *hwnd, const char *fileName, int offset) { return -1; }

API BOOL CALL DVRStopPlayVideo(int handler) { return 0; }

API BOOL CALL DVRPlayerControl(int handler, unsigned char cmd, int pos) { return 0; }

API int CALL DVRPlayerState(int handler, unsigned char code, int data) { return -1; }
