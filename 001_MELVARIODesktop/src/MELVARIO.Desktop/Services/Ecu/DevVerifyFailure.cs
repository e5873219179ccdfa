namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>How the dev simulator's verify fails.</summary>
public enum DevVerifyFailure
{
    None,
    /// <summary>
    /// Once fails only the first verify, so a Retry can pass.
    /// </summary>
    Once,
    Always,
}

/// <summary>How the dev simulator's verify read faults.</summary>
public enum DevVerifyReadFault
{
    None,
    Once,
    Twice,
}
