/// <summary>
/// Callback invoked when more items should be loaded.
/// </summary>
public interface ILoadMoreItemDelegate
{
    void OnLoadMore();
}
