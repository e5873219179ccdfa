/*
 * Checks an ECU model update with FluentValidation; each rule runs only when its field is
 * non-null, so an all-null request passes and each supplied field is judged by its own rule alone.
 */
using FluentValidation;
using MELVARIO.Shared.Dtos.ReferenceData;

namespace MELVARIO.Shared.Validators;

// Partial-update (PATCH) semantics: a null field was not supplied and is
// not validated; every supplied field must satisfy its rule.
public class UpdateEcuModelRequestValidator : AbstractValidator<UpdateEcuModelRequest>
{
    public UpdateEcuModelRequestValidator()
    {
        // Both model numbers fail on an empty or whitespace-only string when supplied; the other
        // text fields below only cap length and accept an empty string.
        RuleFor(x => x.ModelNumber)
            .NotEmpty()
            .MaximumLength(50)
            .When(x => x.ModelNumber != null);

        RuleFor(x => x.BinEcuModelNumber)
            .NotEmpty()
            .MaximumLength(50)
            .When(x => x.BinEcuModelNumber != null);

        // A supplied engine id may not be the empty Guid.
        RuleFor(x => x.EngineId)
            .NotEqual((System.Guid?)System.Guid.Empty)
            .WithMessage("An engine is required.")
            .When(x => x.EngineId != null);

        // Zero fails here, unlike ChecksumType, where zero passes and only negative values fail.
        RuleFor(x => x.BinSizeBytes)
            .GreaterThan(0)
            .WithMessage("BinSizeBytes must be greater than zero.")
            .When(x => x.BinSizeBytes != null);

        RuleFor(x => x.YamahaSerial)
            .MaximumLength(50)
            .When(x => x.YamahaSerial != null);

        RuleFor(x => x.SccNo)
            .MaximumLength(50)
            .When(x => x.SccNo != null);

        RuleFor(x => x.Description)
            .MaximumLength(1000)
            .When(x => x.Description != null);

        RuleFor(x => x.ModelNumberTextAddress)
            .MaximumLength(100)
            .When(x => x.ModelNumberTextAddress != null);

        RuleFor(x => x.SerialNumberAddress)
            .MaximumLength(100)
            .When(x => x.SerialNumberAddress != null);

        RuleFor(x => x.ChecksumType)
            .GreaterThanOrEqualTo(0)
            .When(x => x.ChecksumType != null);
    }
}
