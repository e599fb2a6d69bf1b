/* Placeholder for the client's crash reporter (KIBugReportBuilderCSR.dll):
   loads and does nothing, so the game sends no crash reports.
   Build: x86_64-w64-mingw32-gcc -shared -s -o KIBugReportBuilderCSR.dll KIBugReportBuilderCSR.c */
#include <windows.h>

BOOL WINAPI DllMain(HINSTANCE instance, DWORD reason, LPVOID reserved)
{
    return TRUE;
}
