namespace MELVARIO.Shared.Dtos.Ecu;

/// <summary>
/// A Alnovex or Alnovex archive Licence Group the caller's MELVARIO Group holds. Carried on <see cref="ResolveEcuResponse"/> so
/// the client can render the multi-Alnovex-licence disambiguation prompt when the Alnovex Licence does not match
/// every entitled Group.
/// </summary>
public record AlnovexEntitledGroupDto(Guid LicenceGroupId, string LicenceGroupName);
