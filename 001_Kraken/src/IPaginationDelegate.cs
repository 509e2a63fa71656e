
/// <summary>
/// Supplies page count and page width to a PaginationController.
/// </summary>
public interface IPaginationDelegate
{
    int GetPageCount(PaginationController pagination);

    float GetPageWidth(PaginationController pagination);
}
