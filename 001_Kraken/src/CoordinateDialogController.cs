using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using JALMELIO.UI;
using JALMELIO.Utility;

/// <summary>
/// Simple dialog for entering world coordinates to jump to.
/// </summary>
public class CoordinateDialogController : KrakenDialogController
{
	#region Members

	// References to scene objects
	public InputField xInput;
	public InputField yInput;

	#endregion

	#region Setup

	/// <summary>
	/// Expects parameters [(int) x, (int) y].
	/// </summary>
	public override void Setup(params object[] args)
	{
		// Only zero or one argument is rejected; extra arguments are ignored. Non-int values throw
		// in the casts below.
		if (args.Length <= 1)
		{
			Logging.LogError("{0}: 2 parameters expected [(int) x, (int) y], got {1}", Logging.GetLogPrefix(this), args.Length);
			return;
		}

        int x = (int)args[0];
        int y = (int)args[1];

        // Starting values go into the placeholder with empty text, so Search with no input jumps
        // to them.
        SetTextToPlaceholder(xInput, x.ToString());
        SetTextToPlaceholder(yInput, y.ToString());
	}

    private void SetTextToPlaceholder(InputField input, string value)
    {
        (input.placeholder as Text).text = value;
        input.text = string.Empty;
    }
	#endregion

	#region On Clicked

	/// <summary>
	/// Called when the text in the x input has ended editing (on command-enter, not on every letter)
	/// </summary>
	public void OnXEndEdit(string val)
	{
		
	}

	/// <summary>
	/// Called when the text in the y input has ended editing (on command-enter, not on every letter)
	/// </summary>
	public void OnYEndEdit(string val)
	{
		
	}

	public void OnSearchButtonClicked()
	{
		int x = ParseInput(xInput);
		int y = ParseInput(yInput);

		// Hides the dialog and centres the camera only once navigation to the realm calls back.
		NavigationController.Instance.NavigateToRealm(null, delegate ()
		{
			KrakenScreenController.Instance.HideDialog<CoordinateDialogController>();

			//Center the camera on the designated destination location in the world (x,y) without animation
			NavigationController.Instance.realmCameraController.CenterAt(x, y, false);
		});
	}

	/// <summary>
	/// Parses the input.  Uses the placeholder if the input is empty.  0 if that's empty, too.
	/// </summary>
	private int ParseInput(InputField input)
	{
		string val = input.text;
		if (string.IsNullOrEmpty(val))
		{
			val = (input.placeholder as Text).text;
		}
		int result;
		// Unparsable text yields 0 because TryParse writes 0 on failure and the result is not
		// checked.
		int.TryParse(val, out result);
		return result;
	}

	#endregion
}
