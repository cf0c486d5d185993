// Stand-in for the Platinum message client (outside code, not available here):
// posts each message form-encoded to the Platinum web service, the api key in the "apikey" header.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Torritix.Pla.P1.MessageClient
{
    public class QueueMessageClient
    {
        private const string API_KEY_HEADER = "apikey";

        private readonly MessageClientConfiguration _config;
        private readonly Func<string, string> _messageHelper;
        private bool _scheduled;

        public ProxySettings UserProxy { get; set; }

        private QueueMessageClient(MessageClientConfiguration config, Func<string, string> messageHelper)
        {
            _config = config;
            _messageHelper = messageHelper;
        }

        public static QueueMessageClient GetInstance(MessageClientConfiguration config, Func<string, string> messageHelper)
        {
            if (string.IsNullOrWhiteSpace(config.ApiKey) || string.IsNullOrWhiteSpace(config.SecretKey))
            {
                throw new ArgumentException("Platinum api key and secret key are required.");
            }
            if (!Uri.TryCreate(config.WebSvcEndPoint, UriKind.Absolute, out Uri endPoint)
                || (endPoint.Scheme != Uri.UriSchemeHttp && endPoint.Scheme != Uri.UriSchemeHttps))
            {
                throw new ArgumentException("Platinum web service end point is no http(s) address: " + config.WebSvcEndPoint);
            }
            return new QueueMessageClient(config, messageHelper);
        }

        public void ScheduleStart()
        {
            _scheduled = true;
        }

        public void ScheduleStop()
        {
            _scheduled = false;
        }

        public bool PostLogEvent(string eventName, string createUTCTime, List<KeyValuePair<string, string>> fields)
        {
            var message = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("EventName", eventName),
                new KeyValuePair<string, string>("CreateUTCTime", createUTCTime)
            };
            message.AddRange(fields);
            return Post(message);
        }

        public bool OneTimePing()
        {
            return Post(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Ping", DateTime.UtcNow.ToString("o"))
            });
        }

        private bool Post(List<KeyValuePair<string, string>> message)
        {
            if (!_scheduled)
            {
                return false;
            }
            message.Add(new KeyValuePair<string, string>("ApplicationVersion", _config.ApplicationVersion));
            string body = string.Join("&", message.Select(p => Uri.EscapeDataString(p.Key ?? "") + "=" + Uri.EscapeDataString(p.Value ?? "")));
            byte[] data = Encoding.UTF8.GetBytes(_messageHelper(body));

            var request = (HttpWebRequest)WebRequest.Create(_config.WebSvcEndPoint);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Headers[API_KEY_HEADER] = _config.ApiKey;
            if (_config.Timeout > 0)
            {
                request.Timeout = _config.Timeout * 1000;
            }
            if (UserProxy?.Proxy != null)
            {
                request.Proxy = UserProxy.Proxy;
            }
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return (int)response.StatusCode / 100 == 2;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
