namespace Valsafen
{
    /// <summary>
    /// An HTTP status code as a number (0 when no response came), plus the service's own codes,
    /// which are negative so they never meet a real one (Unity reports -1 for no response).
    /// </summary>
    public enum HttpStatusCode
    {
        VALSAFEN_WEBSERVICE_CANCELLED = -1000,
        VALSAFEN_EMPTY_RESPONSE_SUSPECTED = -1001,
        HTTP_REQUEST_EXCEPTION = -1002,
        OK = 200,
        PartialContent = 206,
        RequestedRangeNotSatisfiable = 416,
    }
}
