/*
 * Constants shared by the launcher and its clients: port numbers, the request strings and reply
 * texts they exchange, and the result codes of a send. The port values do fit in a short, whose
 * limit is 32767.
 */
namespace MultiLaunch
{
    public static class NetworkConstants
    {
        /// <summary>
        /// PORT and MSG hold the same value, so either name reaches the same port.
        /// </summary>
        public const short PORT = 30582; // MyPort "remote" number
        public const short ACK = 9222;
        public const short MSG = 30582; // MyPort "remote" number
        /// <summary>
        /// RCV, ERR and REQ follow MSG one apart: 30583, 30584 and 30585.
        /// </summary>
        public const short RCV = 30583; // MyPort + 1
        public const short ERR = 30584; // MyPort + 2
        public const short REQ = 30585; // MyPort + 3
        public const string REQUEST_PROGRAMS = "Programs";
        public const string REQUEST_PING = "Ping";
        public const string RESPONSE_PING = "I am here!";
        public const string RESPONSE_NOT_FOUND = "[Not Found]";

        /// <summary>
        /// Result of sending to a launcher, with explicit values 0 to 2.
        /// </summary>
        public enum SendResult
        {
            Success = 0,
            CantConnect = 1,
            NotFound = 2
        }
    }

}
