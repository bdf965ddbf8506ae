namespace QDNet
{
    /// <summary>
    /// delegate function to write logs
    /// </summary>
    /// <param name="LogString">string</param>
    public delegate void D_LogWrite(string LogString);
}
