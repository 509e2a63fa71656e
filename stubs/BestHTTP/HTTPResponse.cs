// Stand-in for BestHTTP's HTTPResponse: the status, headers and body of a finished HTTPRequest.
using System;
using System.Collections.Generic;
using System.Text;

namespace BestHTTP
{
    /// <summary>
    /// Keeps only the status, message, headers and body; BestHTTP's HTTPResponse also has header
    /// helpers such as GetFirstHeaderValue, which this stub lacks.
    /// </summary>
    public class HTTPResponse
    {
        private string dataAsText;

        internal HTTPResponse(int statusCode, string message, Dictionary<string, List<string>> headers, byte[] data)
        {
            StatusCode = statusCode;
            Message = message;
            Headers = headers;
            Data = data;
        }

        public int StatusCode { get; private set; }

        public string Message { get; private set; }

        public bool IsSuccess
        {
            get { return (StatusCode >= 200 && StatusCode < 300) || StatusCode == 304; }
        }

        public Dictionary<string, List<string>> Headers { get; private set; }

        public byte[] Data { get; private set; }

        public string DataAsText
        {
            get
            {
                if (Data == null)
                {
                    return string.Empty;
                }

                if (dataAsText == null)
                {
                    dataAsText = Encoding.UTF8.GetString(Data, 0, Data.Length);
                }

                return dataAsText;
            }
        }
    }
}
