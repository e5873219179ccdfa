using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace MELVARIO.Shared.Http;

/// <summary>
/// Fetches a paged list into one list, chunk by chunk, so a list longer than
/// one page is not shown short of its own total.
/// </summary>
public static class PagedHttp
{
    /// <summary>
    /// Reads every page. <paramref name="items"/> and <paramref name="total"/> say what one page
    /// carries and how long the whole list is, so one walk serves every paged envelope.
    /// Stops at the whole list or at an empty page, whichever comes first, so an envelope
    /// that never comes back empty still ends the walk.
    /// </summary>
    /// <typeparam name="TPage">The server's paged envelope.</typeparam>
    /// <typeparam name="TItem">The row each page carries.</typeparam>
    /// <param name="http">The callers' own client — base address and auth already set.</param>
    /// <param name="urlForPage">Builds the request for one page, page 1-based.</param>
    /// <param name="items">Reads the rows out of one page.</param>
    /// <param name="total">Reads the whole list's length out of any page.</param>
    public static async Task<List<TItem>> GetAllPagesAsync<TPage, TItem>(
        this HttpClient http,
        System.Func<int, string> urlForPage,
        System.Func<TPage, IReadOnlyList<TItem>> items,
        System.Func<TPage, int> total)
    {
        var all = new List<TItem>();
        var page = 1;
        while (true)
        {
            // GetFromJsonAsync throws on a non-success status, and the rows gathered so far are
            // lost with it. A JSON null body ends the walk with what has been read.
            var chunk = await http.GetFromJsonAsync<TPage>(urlForPage(page));
            if (chunk is null)
                break;
            var rows = items(chunk);
            all.AddRange(rows);
            // The total is read again from every page. With 20 rows a page and a total of 45,
            // pages 1 to 3 are read and the walk stops at 45. A total of 0 stops after page 1. A
            // total below the real length stops early.
            if (rows.Count == 0 || all.Count >= total(chunk))
                break;
            page++;
        }
        return all;
    }
}
