/*
 * Carries the outcome of a backend call as a value: the public factories Ok and Fail pair a
 * success with NetworkErrorCode.None and a failure with a default Value. ToString gives "OK" or
 * the wire form of the error, and the authentication service prints it in its failure warning.
 */
using HotelTogether.Networking;

namespace HotelTogether.Backend
{
    /// <summary>
    /// Outcome of a backend call: either a parsed value or a mapped error code.
    /// </summary>
    public readonly struct ApiResult<T>
    {
        public readonly bool Success;
        public readonly T Value;
        public readonly NetworkErrorCode Error;
        public readonly string Detail;

        private ApiResult(bool success, T value, NetworkErrorCode error, string detail)
        {
            Success = success;
            Value = value;
            Error = error;
            Detail = detail;
        }

        public static ApiResult<T> Ok(T value)
        {
            return new ApiResult<T>(true, value, NetworkErrorCode.None, null);
        }

        public static ApiResult<T> Fail(NetworkErrorCode error, string detail = null)
        {
            return new ApiResult<T>(false, default, error, detail);
        }

        public override string ToString()
        {
            if (Success)
            {
                return "OK";
            }

            // A failure with detail prints as the wire code, a colon and the detail. A null or
            // empty detail leaves just the code.
            return NetworkErrors.ToWireCode(Error) + (string.IsNullOrEmpty(Detail) ? string.Empty : ": " + Detail);
        }
    }
}
