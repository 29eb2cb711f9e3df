namespace IxveLor.Infrastructure.Updates
{
    /// <summary>
    /// Outcome of <see cref="UpdateFileManager.PromoteToFinal"/>: the verified partial became the
    /// final installer, or the final is held open (an installer still running) and was left alone.
    /// </summary>
    public enum PromoteResult
    {
        Promoted,
        FinalLocked,
    }
}
