/*
 * One page of items, kept in the server's $values wrapper, with its paging counts.
 */
namespace TodoReminderApp.Models;

public class PagedResult<T>
{
    public Wrapper<T>? Items { get; set; }
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
}
