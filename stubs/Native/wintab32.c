/* Stand-in for the tablet driver (wintab32.dll): the driver only checks that it loads
   (LoadLibrary/FreeLibrary), so it exports nothing. */
