/*
 * Positional records carry review queue rows, a page of those rows, and an item's assignment
 * state; they hold data only and do no checking.
 */
using System;
using System.Collections.Generic;

namespace MELVARIO.Shared.Dtos.Review
{
    /// <summary>
    /// One review queue row.
    /// </summary>
    public record ReviewQueueItem(
        string Kind,
        Guid Id,
        Guid AccountId,
        string Status,
        DateTimeOffset SubmittedAt,
        string SubmissionType,
        string FileSha256,
        Guid? LicenceKey,
        Guid? AssignedToAccountId,
        Guid? CompletedByAccountId = null);

    /// <summary>
    /// TotalCount, Page and PageSize are stored as given; nothing here checks that Items fits them.
    /// </summary>
    public record ReviewQueueResponse(
        IReadOnlyList<ReviewQueueItem> Items,
        int TotalCount,
        int Page,
        int PageSize);

    /// <summary>
    /// Null assignment fields can stand for an unassigned item; AssignedByAccountId is null when
    /// omitted.
    /// </summary>
    public record ReviewAssignmentDto(
        Guid Id,
        Guid? AssignedToAccountId,
        DateTimeOffset? AssignedAt,
        Guid? AssignedByAccountId = null);
}
