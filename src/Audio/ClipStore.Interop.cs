using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace OGSoundRemaster.Audio;

public sealed partial class ClipStore
{
    /// <summary>The samples as the IL2CPP array that <c>AudioClip.SetData</c> takes.</summary>
    private static Il2CppStructArray<float> MakeIl2CppArray(float[] samples)
    {
        return new Il2CppStructArray<float>(samples);
    }
}
