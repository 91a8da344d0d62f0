using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace OGSoundRemaster.Binding
{
    public sealed partial class RoleBinder
    {
        /// <summary>False for null, a destroyed object or a zero pointer; never throws.</summary>
        private static bool Alive(UnityEngine.Object o)
        {
            try { return o != null && o.Pointer != IntPtr.Zero; } catch { return false; }
        }

        private bool IsClaimed(Il2CppObjectBase o)
        {
            nint p = PtrOf(o);
            return p != IntPtr.Zero && _claimed.Contains(p);
        }
    }
}
