// Stand-in for the Unity engine's UnityEngine.Networking: a real multipart POST through HttpClient,
// with only the members this app calls. It is not the engine.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        byte[] sectionData { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public byte[] sectionData { get; }
        public MultipartFormDataSection(string data) => sectionData = Encoding.UTF8.GetBytes(data);
    }

    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient s_Client = new HttpClient();
        private readonly MultipartFormDataContent m_Form = new MultipartFormDataContent();
        private string m_Url;

        /// <summary>
        /// Unity's Result also has DataProcessingError, which this stub lacks.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public Result result { get; private set; }

        public void Dispose() => m_Form.Dispose();

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            UnityWebRequest request = new UnityWebRequest { m_Url = uri };
            multipartFormSections.ForEach(section => request.m_Form.Add(new ByteArrayContent(section.sectionData)));
            return request;
        }

        /// <summary>
        /// Starts the request; yielding the returned operation waits until the reply is in.
        /// </summary>
        public AsyncOperation SendWebRequest() => new AsyncOperation(Send());

        private async Task Send()
        {
            try
            {
                HttpResponseMessage response = await s_Client.PostAsync(m_Url, m_Form);
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (HttpRequestException)
            {
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// Here a CustomYieldInstruction polls the task, where Unity returns a
        /// UnityWebRequestAsyncOperation derived from AsyncOperation.
        /// </summary>
        public class AsyncOperation : CustomYieldInstruction
        {
            private readonly Task m_Task;
            internal AsyncOperation(Task task) => m_Task = task;
            public override bool keepWaiting => !m_Task.IsCompleted;
        }
    }
}
