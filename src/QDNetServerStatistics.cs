namespace QDNet
{
    /// <summary>
    /// Statistics of a QDNetServer.
    /// </summary>
    public class QDNetServerStatistics
    {
    }
}
