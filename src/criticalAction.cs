namespace SollaBex
{
    /// <summary>
    /// Corrective step for the communication code to take; none means no action.
    /// </summary>
    public enum criticalAction 
    {
        openPort,
        configureBLE,
        closePort,
        testDongle,
        none
    }
}
