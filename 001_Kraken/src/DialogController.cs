using System.Linq;

using UnityEngine;
using UnityEngine.UI;

using JALMELIO.UI;
using JALMELIO.Utility;



/// <summary>
/// Simple dialog for showing titles and information from external callers.
/// </summary>
public class DialogController : KrakenDialogController
{
	public Text titleText;
	public Text dialogText;

	/// <summary>
	/// Called when the dialog is loaded
	/// </summary>
	/// <param name="args"> { string title, string message }</param>
	public override void Setup(params object[] args)
    {
		// Exactly two arguments are accepted; any element that is null throws on ToString.
		if (args.Length != 2)
		{
			Logging.LogError("{0}: 2 parameters expected [(string) title, (string) message], got {1}", Logging.GetLogPrefix(this), args.Length);
			return;
		}

		titleText.text = args[0].ToString();
		dialogText.text = args[1].ToString();
	}
}
