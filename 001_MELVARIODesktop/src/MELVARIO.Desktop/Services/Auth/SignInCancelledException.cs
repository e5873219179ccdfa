namespace MELVARIO.Desktop.Services.Auth;

/// <summary>Thrown when the operator closes the sign-in window before finishing.</summary>
public sealed class SignInCancelledException : Exception
{
    public SignInCancelledException()
        : base("Sign-in was cancelled.")
    {
    }
}
