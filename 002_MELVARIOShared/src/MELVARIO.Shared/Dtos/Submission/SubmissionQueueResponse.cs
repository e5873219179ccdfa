/*
 * Response record holding one page of submission queue items along with the total count, page
 * number and page size.
 */
namespace MELVARIO.Shared.Dtos.Submission;

public record SubmissionQueueResponse(
    IReadOnlyList<SubmissionQueueItem> Items,
    int TotalCount,
    int Page,
    int PageSize);
