namespace EDefterWebServis
{
    /// <summary>
    /// Result of one web service call: the service's code and message, and the returned attachment
    /// if any.
    /// </summary>
    public class WsResult
    {
        public int ResultCode { get; set; }
        public string Message { get; set; }
        public object Value { get; set; }
    }
}
