/*
 * Checks domain rules directly, with no services: firmware bundle decoding and its refusals,
 * coverage and flash operation choice, the command policy's write gates, ownership matching and
 * where the programmer version is placed. Each test feeds literal inputs and asserts the outcome,
 * so every assertion reads as one rule of the code under test.
 */
using System.Text;
using MELVARIO.Domain.Models;
using MELVARIO.Domain.Services;
using MELVARIO.Shared.Enums;
using Xunit;

namespace MELVARIO.Tests.SharedDomain;

public class DomainTests
{
    /// <summary>
    /// Builds bundle JSON with the given start address and image and version 1.2.3, which the
    /// decoder reports as "01.02.03".
    /// </summary>
    private static byte[] Bundle(string startAddr, string image) =>
        Encoding.UTF8.GetBytes($"{{\"start_addr\":{startAddr},\"image\":[{image}],\"major_version\":1,\"minor_version\":2,\"patch_version\":3}}");

    [Fact]
    public void FirmwareBundleDecoder_reads_a_bundle_and_refuses_what_it_cannot_write()
    {
        Assert.True(FirmwareBundleDecoder.TryDecode(Bundle("134381568", "1,2,3"), out var image, out _));
        Assert.Equal(FirmwareTarget.Application, image.Target);
        Assert.Equal([1, 2, 3], image.Data);
        Assert.Equal(0x90028000u, image.WriteAddress);
        Assert.Equal("01.02.03", image.DeclaredVersion);

        // Non-JSON input, an object without the expected fields, an address matching neither
        // target, a value over 255, an unclosed array and a loader image one byte over its limit
        // are each refused with a message naming the reason.
        Assert.False(FirmwareBundleDecoder.TryDecode(Encoding.UTF8.GetBytes("MZ binary"), out _, out var error));
        Assert.Contains("NOT written", error);
        Assert.False(FirmwareBundleDecoder.TryDecode(Encoding.UTF8.GetBytes("{\"bundle_contents\":[]}"), out _, out _));
        Assert.False(FirmwareBundleDecoder.TryDecode(Bundle("1", "1"), out _, out error));
        Assert.Contains("neither", error);
        Assert.False(FirmwareBundleDecoder.TryDecode(Bundle("134381568", "1,256"), out _, out error));
        Assert.Contains("\"256\"", error);
        Assert.False(FirmwareBundleDecoder.TryDecode(Encoding.UTF8.GetBytes("{\"start_addr\":134381568,\"image\":[1,2"), out _, out error));
        Assert.Contains("not closed", error);
        var big = string.Join(",", Enumerable.Repeat("0", FirmwareBundleDecoder.MaxLoaderImageBytes + 1));
        Assert.False(FirmwareBundleDecoder.TryDecode(Bundle(FirmwareBundleDecoder.LoaderStartAddress.ToString(), big), out _, out error));
        Assert.Contains("Loader", error);
    }

    [Fact]
    public void Coverage_and_flash_context_choose_the_operation()
    {
        var covered = Guid.NewGuid();
        Assert.True(CoverageService.IsCovered([covered], covered));
        Assert.False(CoverageService.IsCovered([covered], Guid.NewGuid()));

        // An unlicensed unit gets a new flash; a licensed one is a reflash when its id is in the
        // list and a cross flash when it is not.
        Assert.Equal(FlashOperation.NewFlash, new FlashContext(EcuStatus.Unlicensed, covered, [], true).DetermineOperation());
        Assert.Equal(FlashOperation.Reflash, new FlashContext(EcuStatus.Licensed, covered, [covered], false).DetermineOperation());
        Assert.Equal(FlashOperation.CrossFlash, new FlashContext(EcuStatus.Licensed, Guid.NewGuid(), [covered], false).DetermineOperation());
    }

    [Fact]
    public void EcuCommandPolicy_gates_writes_on_device_voltage_locks_and_ownership()
    {
        // The positional calls below keep this order after readiness: foreign owned, owned by
        // caller, deactivated model, open verification failure, voltage in range.
        var dealerNew = EcuCommandPolicy.Evaluate(EcuStatus.Unlicensed, AccountRole.Dealer, DeviceReadiness.Ready,
            isForeignOwned: false, isOwnedByCaller: false, isDeactivatedModel: false, hasOpenVerificationFailure: false, voltageInRange: true);
        Assert.True(dealerNew.CanWrite && dealerNew.CanVerify);
        Assert.False(dealerNew.CanFlashToStock || dealerNew.CanReturnToStock || dealerNew.CanDirectWrite);
        foreach (var role in new[] { AccountRole.Dealer, AccountRole.Admin })
            Assert.True(EcuCommandPolicy.Evaluate(EcuStatus.Licensed, role, DeviceReadiness.Ready, false, false, false, false, true).CanFlashToStock);

        // A unit owned elsewhere can't be written by this dealer but can be transferred in.
        var foreign = EcuCommandPolicy.Evaluate(EcuStatus.Licensed, AccountRole.Dealer, DeviceReadiness.Ready,
            true, false, false, false, true);
        Assert.False(foreign.CanWrite);
        Assert.True(foreign.CanTransferIn);

        // A pending transfer on the caller's unit blocks writing, returning and transferring out,
        // yet leaves the admin's direct write.
        var locked = EcuCommandPolicy.Evaluate(EcuStatus.Licensed, AccountRole.Admin, DeviceReadiness.Ready,
            false, true, false, false, true, hasPendingTransfer: true);
        Assert.False(locked.CanWrite || locked.CanReturnToStock || locked.CanTransferOut);
        Assert.True(locked.CanDirectWrite);
        var adminNew = EcuCommandPolicy.Evaluate(EcuStatus.Unlicensed, AccountRole.Admin, DeviceReadiness.Ready,
            false, false, false, false, true);
        Assert.False(adminNew.CanWrite || adminNew.CanFlashToStock);
        Assert.True(adminNew.CanVerify && adminNew.CanDirectWrite);

        // Low voltage blocks writing but not verifying.
        var lowVoltage = EcuCommandPolicy.Evaluate(EcuStatus.Licensed, AccountRole.Dealer, DeviceReadiness.Ready,
            false, true, false, false, voltageInRange: false);
        Assert.False(lowVoltage.CanWrite);
        Assert.True(lowVoltage.CanVerify);

        // A customer may write, flash to stock, return or transfer out only a unit it owns.
        var customerOther = EcuCommandPolicy.Evaluate(EcuStatus.Licensed, AccountRole.Customer, DeviceReadiness.Ready,
            false, false, false, false, true);
        Assert.False(customerOther.CanWrite || customerOther.CanReturnToStock || customerOther.CanFlashToStock);
        var customerOwn = EcuCommandPolicy.Evaluate(EcuStatus.Licensed, AccountRole.Customer, DeviceReadiness.Ready,
            false, true, false, false, true);
        Assert.True(customerOwn.CanWrite && customerOwn.CanFlashToStock && customerOwn.CanReturnToStock && customerOwn.CanTransferOut);
    }

    [Fact]
    public void OwnershipMatch_compares_the_nominee_or_the_caller_with_the_owner()
    {
        var owner = Guid.NewGuid();
        // By these cases the owner in the first argument is matched with the nominee, or with the
        // caller when no nominee is given; a true third argument or a missing owner gives false
        // here.
        Assert.True(OwnershipMatch.NomineeOwnsUnit(owner, owner, false, null));
        Assert.True(OwnershipMatch.NomineeOwnsUnit(owner, null, false, owner));
        Assert.False(OwnershipMatch.NomineeOwnsUnit(owner, owner, true, owner));
        Assert.False(OwnershipMatch.NomineeOwnsUnit(null, owner, false, owner));
        Assert.False(OwnershipMatch.NomineeOwnsUnit(owner, Guid.NewGuid(), false, owner));
    }

    [Fact]
    public void ProgrammerVersionResolver_places_the_running_version()
    {
        // For PROG the version fills the third slot; for LOADER_D it replaces the second and the
        // third is null; a blank version leaves the third null.
        Assert.Equal(new("b", "l", "2.0"), ProgrammerVersionResolver.Resolve("PROG", "2.0", "b", "l"));
        Assert.Equal(new("b", "1.1", null), ProgrammerVersionResolver.Resolve("LOADER_D", "1.1", "b", "l"));
        Assert.Equal(new("b", "l", null), ProgrammerVersionResolver.Resolve("PROG", " ", "b", "l"));
    }
}
