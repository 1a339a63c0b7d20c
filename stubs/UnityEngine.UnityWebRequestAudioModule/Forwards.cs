// Stand-in for Unity's UnityEngine.UnityWebRequestAudioModule assembly: the mod finds the audio download types by this name.
using System.Runtime.CompilerServices;

[assembly: TypeForwardedTo(typeof(UnityEngine.Networking.UnityWebRequestMultimedia))]
[assembly: TypeForwardedTo(typeof(UnityEngine.Networking.DownloadHandlerAudioClip))]
