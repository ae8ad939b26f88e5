namespace Mosel
{
    /// <summary>
    /// Callback that supplies input data, at most maxWrite bytes at a time.
    /// </summary>
    public delegate byte[] XPRMIOCallbackInput(XPRMModel model, object obj, uint maxWrite);

    /// <summary>
    /// Callback that receives output data as raw bytes.
    /// </summary>
    public delegate void XPRMIOCallbackOutput(XPRMModel model, object obj, byte[] buf);

    /// <summary>
    /// Callback that receives output data as text.
    /// </summary>
    public delegate void XPRMIOCallbackOutputText(XPRMModel model, object obj, string line);
}
