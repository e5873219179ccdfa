namespace MELVARIO.Desktop.Services.Ecu;

/// <summary>
/// Fault switches for the dev bench. LoadBenchBin makes HasBenchEcu true. The flags shape later
/// verify, write and identify calls.
/// </summary>
public interface IDevEcuSimulator
{
    /// <summary>True once a bench ECU has been loaded.</summary>
    bool HasBenchEcu { get; }

    /// <summary>Load the reporter's bin as the bench ECU's contents, so a Write reads back exactly that file.</summary>
    void LoadBenchBin(byte[] bin);

    /// <summary>Make verify return the wrong image, so the operator's Retry has something to act on.</summary>
    DevVerifyFailure VerifyFailure { get; set; }

    /// <summary>Make an image WRITE die before verify.</summary>
    bool FailWriteAfterErase { get; set; }

    /// <summary>Make verify's READ step fail, as a dead link would — once, or twice.</summary>
    DevVerifyReadFault VerifyReadFault { get; set; }

    /// <summary>
    /// Answer nothing to identification, so the only outcome is the harness-mismatch diagnosis.
    /// </summary>
    bool SilenceIdentify { get; set; }
}
