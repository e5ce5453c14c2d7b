/* Stand-in for the thermal-camera client library IRNetSDK.dll: it answers as the library does
   with no camera reachable. Only the functions the program calls, with the signatures of its
   DllImports. */
#ifdef _WIN32
#define API __declspec(dllexport)
#define CALL __stdcall /* the DllImports leave the default, Winapi, or name StdCall */
#else
#define API
#define CALL
#endif

typedef int BOOL; /* bool results cross as 4-byte Win32 BOOL */

/* int results (values of this stand-in): 0 done, -1 failed. */
API int CALL IRNET_ClientStartup(unsigned int message, void *wnd, void *callback, void *context, void *key) { return 0; }

/* No camera answers: no message channel, no client handle. */
API void *CALL IRNET_ClientMessageOpen(const char *sername, const char *url, const char *username, const char *password, int serport) { return 0; }

/* The overload the program calls: (handle, opt, ch, out VSNETTEMPVALUE_EX). */
API BOOL CALL IRNET_ClientMessageOpt(void *handle, int opt, int ch, void *param) { return 0; }

API BOOL CALL IRNET_ClientMessageClose(void *handle) { return 0; }

API void *CALL IRNET_ClientStart(const char *url, void *chaninfo, short serport, int streamtype) { return 0; }

API int CALL IRNET_ClientStop(void *handle) { return -1; }
