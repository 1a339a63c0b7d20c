// Stand-in for Unity's UnityEngine.ParticleSystemModule assembly: the mod finds ParticleSystem by this assembly name.
using System.Runtime.CompilerServices;

[assembly: TypeForwardedTo(typeof(UnityEngine.ParticleSystem))]
