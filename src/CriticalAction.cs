namespace SollaBex
{
    /// <summary>
    /// Corrective step for the communication code to take; None means no action.
    /// </summary>
    public enum CriticalAction 
    {
        OpenPort,
        ConfigureBle,
        ClosePort,
        TestDongle,
        None
    }
}
