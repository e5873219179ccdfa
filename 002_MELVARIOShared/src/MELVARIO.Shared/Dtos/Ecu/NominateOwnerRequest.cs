/*
 * Immutable request record that nominates an owner through a Mode string and an optional account
 * id, email and names.
 */
using System;

namespace MELVARIO.Shared.Dtos.Ecu;

public record NominateOwnerRequest(
    string Mode,
    Guid? AccountId = null,
    string? Email = null,
    string? FirstName = null,
    string? LastName = null
);
