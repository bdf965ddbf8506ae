namespace QDNet
{
    /// <summary>
    /// creation event for reflecting job connections 
    /// </summary>
    /// <param name="CreatedJob">job</param>
    public delegate void D_OnCreateJob(Job CreatedJob);
}
