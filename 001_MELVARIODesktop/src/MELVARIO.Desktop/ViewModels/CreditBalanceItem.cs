/*
 * Immutable record pairing a group name with its available count.
 */
namespace MELVARIO.Desktop.ViewModels;

public record CreditBalanceItem(string GroupName, int Available);
