namespace TeldaBex
{
    /// <summary>
    /// Codes that the signing calls report to the page through SigningResult. DriverHub treats 1
    /// as the generic error.
    /// </summary>
    public static class DriverReturnStatus
    {
        public const int OK = 0;
        public const int ERROR_OTHER = 1;
        public const int ERROR_SWITCH_KO = 2;
        public const int ERROR_SIGN_NEVER_ENDED = 4;
        public const int ERROR_MULTIPLE_BATCHES = 5;
        public const int ERROR_BATCH_REQUIRED = 6;
        public const int ERROR_SIGNATURE_TYPE = 7;
    }
}
