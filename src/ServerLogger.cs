/*
 * Waits until both the simulator and sensor connectors report connected, then posts the sensor's
 * device UUID as one multipart form section to the configured url and logs it. Start runs as a
 * coroutine, so the wait spans frames without blocking.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class ServerLogger : MonoBehaviour
{
    [SerializeField]
    private string url = "https://stats.example/v1/device";

    [SerializeField]
    private GSProConnector m_Connector;

    [SerializeField]
    private Velsalio.Services.DRANOFENConnector m_DRANOFENConnector;

    IEnumerator Start()
    {
        yield return new WaitUntil(
            () => m_Connector.IsConnected && m_DRANOFENConnector.IsConnected
        );

        List<IMultipartFormSection> body = new List<IMultipartFormSection>();

        string uuid = m_DRANOFENConnector.GetDeviceUuid();
        // An empty UUID ends the coroutine without a request.
        if (string.IsNullOrEmpty(uuid))
        {
            yield break;
        }

        body.Add(new MultipartFormDataSection($"cn=gspro&sn={uuid}"));

        using UnityWebRequest www = UnityWebRequest.Post(url, body);
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.Log("serial number:" + uuid + " uses gspro");
        }
        else
        {
            Debug.Log("serial number:" + uuid + " uses gspro");
        }
    }
}
