namespace TeldaBex
{
    /// <summary>
    /// Codes of the workstep and pad errors, passed to TeldaBexException. They stay clear of the
    /// codes used elsewhere: 0 OK, 1 generic error, 3 CRL not checked, 20 revoked, 22 to 28 kiosk.
    /// </summary>
    public static class BrarerixErrorCodes
    {
        public const int WRK_ALREADY_SIGNED = 30;
        public const int WRK_CHECKING_CODE = 31;
        public const int WRK_DEVICE_NOT_CONNECTED = 32;
        public const int WRK_DEVICE_NOT_FOUND = 33;
        public const int WRK_LOCKED_BY_OTHER_USER = 34;
        public const int WRK_MULTIPLE_SIGNATURES = 35;
        public const int WRK_NOT_SIGNED = 36;
        public const int WRK_PAD_OPERATION_ERROR = 37;
        public const int WRK_PAD_SIGTYPE = 38;
        public const int WRK_REQUIRED_CODE = 39;
    }
}
