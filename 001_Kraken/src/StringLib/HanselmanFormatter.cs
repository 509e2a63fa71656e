/*
 * Replaces {key} placeholders in a format string with values from a dictionary, and is called as
 * an extension method on the dictionary.
 */
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace StringLib {
	public static class HanselmanFormatter {
		public static string HanselFormat(this Dictionary<string, string> aDictionary, string aFormat) {

			StringBuilder result = new StringBuilder();
			// Matches an opening brace, one or more characters other than '}', and a closing
			// brace; group 2 is the text inside the braces.
			Regex rxFormat = new Regex("({)([^}]+)(})", RegexOptions.IgnoreCase);
			MatchCollection matches = rxFormat.Matches(aFormat);

			int prevMatchIndex = 0;
            foreach (Match m in matches)
            {
                System.Text.RegularExpressions.Group mGroup = m.Groups[2];
                // mGroup.Index - 1 is the position of the opening brace, so pos is the length of
                // the literal text since the last placeholder.
                int pos = mGroup.Index - prevMatchIndex - 1;
                result.Append(aFormat.Substring(prevMatchIndex, pos));

                string key = string.Empty;
                string alignment = string.Empty;
                // Only the part before the first ':' is looked up, so {username:10} uses the key
                // username.
                int alignMentIndex = mGroup.Value.IndexOf(":");
                if (alignMentIndex == -1)
                {
                    key = mGroup.Value;
                }
                else
                {
                    key = mGroup.Value.Substring(0, alignMentIndex);
                    alignment = mGroup.Value.Substring(alignMentIndex + 1);
                }

                string replacement = string.Empty;
                if (aDictionary.TryGetValue(key, out replacement))
                {
                    result.Append(replacement);
                }
                else
                {
                    // An unknown key leaves the placeholder in the output exactly as written.
                    result.Append("{");
                    result.Append(mGroup.Value);
                    result.Append("}");
                }

                // Skips past the closing brace. Example: "Hi {username}!" with username mapped to
                // "Bob" has its group at 4, so pos 3 appends "Hi ", then "Bob", and prevMatchIndex
                // becomes 13. The trailing "!" is appended after the loop, giving "Hi Bob!".
                prevMatchIndex = mGroup.Index + mGroup.Length + 1;
            }

			if (prevMatchIndex < aFormat.Length) {
				result.Append(aFormat.Substring(prevMatchIndex));
			}
			return result.ToString();
		}
	}
}
