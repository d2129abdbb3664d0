namespace HotelTogether.Networking
{
    /// <summary>
    /// Outcome of a call with no payload (sign-in, registration, leaving): the sibling of ApiResult.
    /// </summary>
    public readonly struct OperationResult
    {
        public readonly bool Success;
        public readonly NetworkErrorCode Error;
        public readonly string Detail;

        private OperationResult(bool success, NetworkErrorCode error, string detail)
        {
            Success = success;
            Error = error;
            Detail = detail;
        }

        /// <summary>The player's text for the error code.</summary>
        public string PlayerMessage => NetworkErrors.PlayerMessage(Error);

        public static OperationResult Ok()
        {
            return new OperationResult(true, NetworkErrorCode.None, null);
        }

        public static OperationResult Fail(NetworkErrorCode error, string detail = null)
        {
            return new OperationResult(false, error, detail);
        }
    }
}
