namespace MELVARIO.Shared.Dtos.Auth;

/// <summary>State of the one-time first-account claim. Values: available | claimed | locked.</summary>
public sealed record SetupStatusResponse(bool BootstrapOpen, string AccountState);
