/*
 * Sends one ball-only shot to the simulator connector and resends it until a 200 reply arrives.
 * The constructor registers this object as a message handler and builds the message with fixed
 * option flags. Send transmits only while connected and then starts WaitForResponse. A 200 reply
 * unregisters the handler and cancels the token, which ends the wait through a cancellation
 * exception. Otherwise Send runs again after three 150 ms delays, about 450 ms.
 */
using System.Threading;
using System.Threading.Tasks;

using UnityEngine;

using GSPro;

using Velsalio;
using Velsalio.Models;
using Velsalio.Services;

public class GSProShotMessage : IGSProMessageHandler
{
    private CancellationTokenSource m_CancellationToken = new CancellationTokenSource();
    private ShotData m_ShotData;
    private GSProConnector m_GSProConnector;

    public GSProShotMessage(GSProConnector connector, BallData ballData, int shotNumber)
    {
        m_GSProConnector = connector;
        m_GSProConnector.AddHandler(this);

        m_ShotData = new ShotData
        {
            DeviceID = connector.k_DeviceID,
            Units = connector.k_Units,
            APIversion = connector.k_APIversion
        };
        m_ShotData.ShotNumber = shotNumber;
        m_ShotData.BallData = ballData;
        m_ShotData.ShotDataOptions = new ShotDataOptions();
        m_ShotData.ShotDataOptions.ContainsBallData = true;
        m_ShotData.ShotDataOptions.ContainsClubData = false;
        m_ShotData.ShotDataOptions.LaunchMonitorIsReady = false;
        m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = false;
        m_ShotData.ShotDataOptions.IsHeartBeat = false;

    }

    public void OnPlayerInfoMessage(Player player)
    {
    }

    public void OnReadySignal()
    {
    }

    public void OnResponseMessage(int code, string message)
    {
        // Any 200 reply counts, not only one tied to this shot number.
        if (code == 200)
        {
            m_GSProConnector.RemoveHandler(this);
            m_CancellationToken.Cancel();
        }
    }

    public void OnRoundEndedSignal()
    {
    }

    public void OnTCPConnectionStateChanged(bool isConnected)
    {
    }

    public void Send()
    {
        if (m_GSProConnector != null && m_GSProConnector.IsConnected)
        {
            m_GSProConnector.SendMessage(m_ShotData);
        }

        WaitForResponse(m_CancellationToken.Token);
    }

    private async Task WaitForResponse(CancellationToken cancellationToken)
    {
        for (int i = 0; i < 3; i++)
        {
            // Checked before each delay; the delay itself also ends early on cancel.
            cancellationToken.ThrowIfCancellationRequested();

            await Task.Delay(150, cancellationToken);
        }

        Debug.Log("[##] Couldn't get a ack message from GSPro. Retry send shot message!");
        Send();
    }
}
