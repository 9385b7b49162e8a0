/* Stand-in for Windows' WinINet (wininet.dll). Linux has no browser session whose cookies
   InternetSetOption could end, so it only reports success. */
int InternetSetOption(void *hInternet, int dwOption, void *lpBuffer, int dwBufferLength)
{
    return 1;
}
