namespace ZalveLix
{
    /// <summary>
    /// What the user chose in StopWindow; Cancelled when it was closed without a choice.
    /// </summary>
    public enum StopResult
    {
        Cancelled,
        Stopped,
        Paused
    }
}
