/*
 * Immutable record pairing a licence group's Guid and name with an integer balance.
 */
using System;

namespace MELVARIO.Shared.Dtos.Account;

public record CreditGroupBalanceDto(Guid LicenceGroupId, string Name, int Balance);
