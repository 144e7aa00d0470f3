namespace GSPro
{
    /// <summary>
    /// Receives what the simulator sends; GSProConnector calls it on the main thread.
    /// </summary>
    public interface IGSProMessageHandler
    {
        void OnTCPConnectionStateChanged(bool isConnected);

        // Code 201.
        void OnPlayerInfoMessage(Player player);

        // Code 202.
        void OnReadySignal();

        // Code 203.
        void OnRoundEndedSignal();

        // Any other code, such as 200 for received ball data or 5xx when not ready for it.
        void OnResponseMessage(int code, string message);
    }
}
