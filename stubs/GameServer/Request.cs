// Stands in for the game server's request handling: the form fields and the signed-in account of a call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    /// <summary>
    /// One call: its path, its form fields (a key repeated once per element of a list) and the account
    /// its access token names.
    /// </summary>
    public class Request
    {
        public readonly string Path;
        public readonly Dictionary<string, List<string>> Form;
        public readonly Account Account;
        /// <summary>The language the client asked for (its Application-Language header), or null.</summary>
        public string Language;

        public Request(string path, Dictionary<string, List<string>> form, Account account)
        {
            Path = path;
            Form = form;
            Account = account;
        }

        /// <summary>The signed-in account; a call that needs one refuses without it.</summary>
        public Account User
        {
            get
            {
                if (Account == null)
                {
                    throw new GameError("Not signed in. Please try again.", "not_authenticated", 401);
                }
                return Account;
            }
        }

        public bool Has(string key)
        {
            return Form.ContainsKey(key);
        }

        public string Text(string key, string fallback = null)
        {
            List<string> values;
            return Form.TryGetValue(key, out values) && values.Count > 0 ? values[0] : fallback;
        }

        public int Int(string key, int fallback = 0)
        {
            int value;
            return int.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>Bools arrive as the client's ToString: True/False.</summary>
        public bool Bool(string key, bool fallback = false)
        {
            bool value;
            return bool.TryParse(Text(key), out value) ? value : fallback;
        }

        public List<int> Ints(string key)
        {
            List<string> values;
            if (!Form.TryGetValue(key, out values))
            {
                return new List<int>();
            }
            return values.Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>The fields as sent, and the language asked for (for the log).</summary>
        public string FormText()
        {
            string fields = string.Join("&", Form.SelectMany(kv => kv.Value.Select(v => kv.Key + "=" + v)));
            return Language == null ? fields : fields + " [" + Language + "]";
        }

        public static Dictionary<string, List<string>> ParseForm(string body)
        {
            var form = new Dictionary<string, List<string>>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                string value = equals < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(equals + 1));
                List<string> values;
                if (!form.TryGetValue(key, out values))
                {
                    form[key] = values = new List<string>();
                }
                values.Add(value);
            }
            return form;
        }

        /// <summary>The query of a WebSocket POST, JSON-typed, read as the same form fields.</summary>
        public static Dictionary<string, List<string>> FormOf(JObject query)
        {
            var form = new Dictionary<string, List<string>>();
            foreach (var property in query.Properties())
            {
                IEnumerable<JToken> items = property.Value is JArray array ? (IEnumerable<JToken>)array : new[] { property.Value };
                form[property.Name] = items.Select(Scalar).ToList();
            }
            return form;
        }

        private static string Scalar(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                    return string.Empty;
                case JTokenType.Boolean:
                    return (bool)token ? "True" : "False";
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Object:
                case JTokenType.Array:
                    return token.ToString(Newtonsoft.Json.Formatting.None);
                default:
                    return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The token of "Bearer id=TOKEN" (HTTP) or "MAC id=TOKEN" (WebSocket).</summary>
        public static string Token(string authorization)
        {
            if (string.IsNullOrEmpty(authorization))
            {
                return null;
            }
            int at = authorization.IndexOf("id=", StringComparison.Ordinal);
            return at < 0 ? null : authorization.Substring(at + 3).Trim();
        }
    }
}
