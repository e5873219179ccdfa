/*
 * Validates a partial account update; every rule sits behind a When guard, so a request with all
 * fields null passes.
 */
using FluentValidation;
using MELVARIO.Shared.Dtos.Account;

namespace MELVARIO.Shared.Validators;

public class UpdateAccountRequestValidator : AbstractValidator<UpdateAccountRequest>
{
    private static readonly string[] ValidRoles = ["customer", "dealer", "admin"];

    public UpdateAccountRequestValidator()
    {
        // Only validate fields that were provided (PATCH semantics).
        RuleFor(x => x.FirstName)
            .NotEmpty().MaximumLength(200)
            .When(x => x.FirstName is not null);
        // An empty LastName or Notes skips its rule, so it is accepted, while an empty FirstName
        // fails NotEmpty.
        RuleFor(x => x.LastName)
            .MaximumLength(200)
            .When(x => x.LastName is { Length: > 0 });
        RuleFor(x => x.Notes)
            .MaximumLength(1000)
            .When(x => x.Notes is { Length: > 0 });

        // Role is lower-cased before the lookup, so "Dealer" and "ADMIN" both pass; the When guard
        // keeps ToLowerInvariant from running on null.
        RuleFor(x => x.Role)
            .Must(r => ValidRoles.Contains(r.ToLowerInvariant()))
            .WithMessage(
                $"Role must be one of: {string.Join(", ", ValidRoles)}.")
            .When(x => x.Role is not null);

        // Zero passes for both overrides; only negative values fail.
        RuleFor(x => x.MaxOwnedEcusOverride)
            .GreaterThanOrEqualTo(0)
            .When(x => x.MaxOwnedEcusOverride is not null);
        RuleFor(x => x.MaxClientInstallsOverride)
            .GreaterThanOrEqualTo(0)
            .When(x => x.MaxClientInstallsOverride is not null);

        RuleFor(x => x.BusinessName)
            .MaximumLength(300)
            .When(x => x.BusinessName is not null);
    }
}
