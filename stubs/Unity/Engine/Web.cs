// Stand-in for the Unity engine: WWW's URL escaping, WWWForm (a url-encoded form body) and AndroidJNIHelper's debug flag.
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace UnityEngine
{
    public class WWW
    {
        public static string EscapeURL(string s)
        {
            return s == null ? null : WebUtility.UrlEncode(s);
        }
    }

    /// <summary>
    /// Unity's WWWForm also takes binary fields and then switches to a multipart body. This stub
    /// has no AddBinaryData and always builds a url-encoded body.
    /// </summary>
    public class WWWForm
    {
        private readonly List<KeyValuePair<string, string>> m_Fields = new List<KeyValuePair<string, string>>();

        public WWWForm()
        {
        }

        public void AddField(string fieldName, string value)
        {
            m_Fields.Add(new KeyValuePair<string, string>(fieldName, value ?? string.Empty));
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>The form as an application/x-www-form-urlencoded body.</summary>
        public byte[] data
        {
            get
            {
                StringBuilder body = new StringBuilder();
                foreach (KeyValuePair<string, string> entry in m_Fields)
                {
                    if (body.Length > 0)
                    {
                        body.Append('&');
                    }
                    body.Append(WWW.EscapeURL(entry.Key)).Append('=').Append(WWW.EscapeURL(entry.Value));
                }
                return Encoding.UTF8.GetBytes(body.ToString());
            }
        }
    }

    public static class AndroidJNIHelper
    {
        public static bool debug { get; set; }
    }
}
