namespace MELVARIO.Shared.Dtos.Account;

/// <summary>Request body for promoting a self-registered lead to a dealer account.</summary>
public record PromoteToDealerRequest(string BusinessName);
