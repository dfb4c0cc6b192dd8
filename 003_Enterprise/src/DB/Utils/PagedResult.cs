namespace Enterprise.DB.Utils;

/// <summary>One page of a list: the page asked for (from 1), its size, the totals and its rows.</summary>
public class PagedResult<T>
{
    public int ActualPage { get; set; }
    public int PageCount { get; set; }
    public int PageSize { get; set; }
    public int RowsCount { get; set; }
    public IList<T> Entities { get; set; } = new List<T>();
}

public static class Paging
{
    /// <summary>
    /// Page <paramref name="page"/> (from 1) of <paramref name="size"/> rows of the query, with the
    /// total of rows and pages. Works on a database query and on an in-memory one; the query's own
    /// order decides which rows fall on each page.
    /// </summary>
    public static PagedResult<T> GetPaged<T>(this IQueryable<T> query, int page, int size)
    {
        var rowsCount = query.Count();
        return new PagedResult<T>
        {
            ActualPage = page,
            PageSize = size,
            RowsCount = rowsCount,
            PageCount = (int)Math.Ceiling(rowsCount / (double)size),
            Entities = query.Skip((page - 1) * size).Take(size).ToList()
        };
    }
}
