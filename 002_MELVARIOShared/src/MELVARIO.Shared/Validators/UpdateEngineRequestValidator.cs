/*
 * Validates a partial engine update: a supplied Name or Manufacturer must be non-blank and at most
 * 100 characters, and a supplied count may be zero but not negative.
 */
using FluentValidation;
using MELVARIO.Shared.Dtos.ReferenceData;

namespace MELVARIO.Shared.Validators;

public class UpdateEngineRequestValidator : AbstractValidator<UpdateEngineRequest>
{
    public UpdateEngineRequestValidator()
    {
        // Partial-update: null name = field not supplied (PATCH omit).
        RuleFor(x => x.Name)
            .NotEmpty().MaximumLength(100)
            .When(x => x.Name is not null);
        RuleFor(x => x.Manufacturer)
            .NotEmpty().MaximumLength(100)
            .When(x => x.Manufacturer is not null);
        // A null count skips its rule, so leaving it out never fails.
        RuleFor(x => x.CylinderCount)
            .GreaterThanOrEqualTo(0)
            .When(x => x.CylinderCount is not null);
        RuleFor(x => x.DisplacementCc)
            .GreaterThanOrEqualTo(0)
            .When(x => x.DisplacementCc is not null);
    }
}
