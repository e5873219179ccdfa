namespace DiagProtocol
{
    /// <summary>
    /// UT_Default class
    ///
    /// The protocol in place while no programmer is connected: no layers, so it is never open
    /// and every read and write fails with eLayerMissing.
    /// </summary>
    public class UT_Default : UT_Protocol_Basic
    {
    }
}
