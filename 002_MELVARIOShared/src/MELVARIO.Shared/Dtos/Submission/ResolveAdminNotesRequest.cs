/*
 * Record with one optional string; if no argument is given, AdminNotes is null.
 */
namespace MELVARIO.Shared.Dtos.Submission;

public record ResolveAdminNotesRequest(string? AdminNotes = null);
