using BootController.Mood;
using Valteren.UI.View;

public interface IClanSearchBarDelegate
{
    void OnSearchSubmit(string search);
}
