
/// <summary>
/// Callback that receives the text submitted from a clan search bar.
/// </summary>
public interface IClanSearchBarDelegate
{
    void OnSearchSubmit(string search);
}
