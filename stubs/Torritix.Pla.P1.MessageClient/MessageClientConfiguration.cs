// Stand-in for the Platinum message client's configuration (outside code, not available here).
namespace Torritix.Pla.P1.MessageClient
{
    public class MessageClientConfiguration
    {
        public string ApiKey { get; set; }
        public string SecretKey { get; set; }
        public string WebSvcEndPoint { get; set; }
        public string PlatinumFolderPath { get; set; }
        public string ApplicationVersion { get; set; }

        /// <summary>
        /// seconds
        /// </summary>
        public int Timeout { get; set; }
    }
}
