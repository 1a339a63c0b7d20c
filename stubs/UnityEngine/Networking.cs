// Stand-in for UnityEngine.Networking's web requests for audio (Unity can't be had here): a file:// request reads the file at once and
// makes a clip of the length its Ogg Vorbis or WAV header gives (silent samples); nothing is decoded or fetched from the network.
using System;
using System.IO;

namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Only 0 or 1 here, because a request has already finished when it is returned; Unity's
        /// progress passes through values in between while a download runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }
}

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public partial class DownloadHandler : IDisposable
    {
        public bool isDone { get; internal set; }
        public byte[] data { get; internal set; }
        public void Dispose() { }
    }

    public sealed partial class DownloadHandlerAudioClip : DownloadHandler
    {
        /// <summary>
        /// The url argument is ignored, and the bytes come from the request's own url when it is
        /// sent; Unity's handler is not constructed from a url that is then dropped like this.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.audioType = audioType; }
        internal readonly AudioType audioType;
        public AudioClip audioClip { get; internal set; }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public string error { get; private set; }
        public Result result { get; private set; }
        public bool isDone { get; private set; }

        /// <summary>
        /// Runs to the end before it returns, so the operation is already done. Unity returns at
        /// once and finishes on later frames. A read that succeeds leaves result at its default
        /// InProgress, where Unity gives Success.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new IOException("Cannot connect to destination host");
                byte[] bytes = File.ReadAllBytes(uri.LocalPath);
                if (downloadHandler != null) downloadHandler.data = bytes;
                if (downloadHandler is DownloadHandlerAudioClip audio) audio.audioClip = Decode(bytes, audio.audioType, Path.GetFileNameWithoutExtension(uri.LocalPath));
            }
            catch (IOException e) { error = e.Message; result = Result.ConnectionError; }
            catch (UnauthorizedAccessException e) { error = e.Message; result = Result.ConnectionError; }
            catch (InvalidDataException e) { error = e.Message; result = Result.DataProcessingError; }
            isDone = true;
            if (downloadHandler != null) downloadHandler.isDone = true;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        // Reads channels, rate and length from an Ogg Vorbis identification header and the last page's granule position, or from a WAV header.
        private static AudioClip Decode(byte[] b, AudioType type, string name)
        {
            int channels, rate; long samples;
            if (b.Length > 58 && b[0] == 'O' && b[1] == 'g' && b[2] == 'g' && b[3] == 'S' && b[29] == 'v' && (type == AudioType.OGGVORBIS || type == AudioType.UNKNOWN))
            {
                channels = b[39];
                rate = BitConverter.ToInt32(b, 40);
                samples = 0;
                for (int i = b.Length - 14; i >= 0; i--)
                    if (b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S') { samples = BitConverter.ToInt64(b, i + 6); break; }
            }
            else if (b.Length > 44 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && (type == AudioType.WAV || type == AudioType.UNKNOWN))
            {
                channels = BitConverter.ToInt16(b, 22);
                rate = BitConverter.ToInt32(b, 24);
                int bits = BitConverter.ToInt16(b, 34), pos = 12, size = 0;
                while (pos + 8 <= b.Length) { size = BitConverter.ToInt32(b, pos + 4); if (b[pos] == 'd' && b[pos + 1] == 'a' && b[pos + 2] == 't' && b[pos + 3] == 'a') break; pos += 8 + size; }
                samples = channels > 0 && bits > 0 ? size / (channels * bits / 8) : 0;
            }
            else throw new InvalidDataException("Unable to decode the audio data as " + type);
            if (channels <= 0 || rate <= 0 || samples <= 0) throw new InvalidDataException("Unable to decode the audio data as " + type);
            return AudioClip.Create(name, (int)Math.Min(samples, int.MaxValue), channels, rate, true);
        }

        public void Abort() { }
        public void Dispose() { }
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
