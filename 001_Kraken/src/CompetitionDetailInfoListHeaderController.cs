/*
 * Sets a list header's title and description, hiding the description object whenever the given
 * description is null or empty.
 */
using UnityEngine;
using UnityEngine.UI;

using Tacticsoft;

public class CompetitionDetailInfoListHeaderController : TableViewCell
{
    public Text title;
    public Text description;

    public void UpdateWithInfo(string title, string description)
    {
        this.title.text = title;
        this.description.gameObject.SetActive(!string.IsNullOrEmpty(description));
        this.description.text = description;
    }
}
