/*
 * Maps emoji hex codes to their UTF-16 strings, using each code's array position as its sprite
 * index. ReplaceEmoji then rewrites text so each known emoji becomes an enlarged rich-text sprite
 * tag. The dictionary is rebuilt on enable and must be current before ReplaceEmoji runs.
 */
using System;
using System.Text;
using UnityEngine;

[Serializable]
public class EmojiStringContainer : ScriptableObject
{
	public string[] hexCodes;

	private System.Collections.Generic.Dictionary<string,int> unicodeToSpriteIds = new System.Collections.Generic.Dictionary<string, int>();

	///////////////////////////////////
	// Interface
	private void OnEnable()
	{
		ReconstructDictionary();
	}

	public void ReconstructDictionary()
	{
		unicodeToSpriteIds.Clear();

		if (hexCodes != null)
		{
			for (int i = 0; i < hexCodes.Length; ++i)
			{
				string hexCode = hexCodes[i];
				if (!unicodeToSpriteIds.ContainsKey(hexCode))
				{
					// we need to do some extra conversion for emoji's with multiple code points
					string[] hexCodePair = hexCode.Split('-');
					for (int charIndex = 0; charIndex < hexCodePair.Length; ++charIndex)
					{
						// Each dash-separated part is parsed as hex and turned into one or two
						// chars; a part that is not valid hex makes Convert.ToInt32 throw.
						hexCodePair[charIndex] = char.ConvertFromUtf32(System.Convert.ToInt32(hexCodePair[charIndex], 16));
					}
					string unicode = string.Join(string.Empty, hexCodePair);

					// A later code that yields the same string keeps the earlier sprite index.
					if (!unicodeToSpriteIds.ContainsKey(unicode))
						unicodeToSpriteIds.Add(unicode, i);
				}
			}
		}
	}

  public string ReplaceEmoji(string str)
  {
    StringBuilder stringBuilder = new StringBuilder();

		string size = "+8";

    for (int i = 0; i < str.Length; ++i)
    {
      string fourChars = (i < str.Length - 3) ? str.Substring(i, 4) : null;
      string twoChars = (i < str.Length - 1) ? str.Substring(i, 2) : null;
      string oneChar = str.Substring(i, 1);

      // Tries four chars, then two, then one, so a two-code-point emoji (four chars when both are
      // surrogate pairs) matches before its first half does. The loop index then skips the
      // consumed chars.
      if (fourChars != null && unicodeToSpriteIds.ContainsKey(fourChars))
      {
				stringBuilder.Append(string.Format("<size={1}><sprite index={0}></size>", unicodeToSpriteIds[fourChars], size));
        i += 4 - 1;
      }
      else if (twoChars != null && unicodeToSpriteIds.ContainsKey(twoChars))
      {
				stringBuilder.Append(string.Format("<size={1}><sprite index={0}></size>", unicodeToSpriteIds[twoChars], size));
        i += 2 - 1;
      }
      else if (unicodeToSpriteIds.ContainsKey(oneChar))
      {
				stringBuilder.Append(string.Format("<size={1}><sprite index={0}></size>", unicodeToSpriteIds[oneChar], size));
        i += 1 - 1;
      }
      else
      {
        stringBuilder.Append(str[i]);
      }
    }

    return stringBuilder.ToString();
  }
}
