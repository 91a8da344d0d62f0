// Stand-in for the game's own classes (its IL2CPP interop assembly): the components whose sound
// fields the plug-in reads and writes, each with the empty Awake or Start that the plug-in hooks.
// The game's behaviour is not rebuilt; the real game replaces this file.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using AS = UnityEngine.AudioSource;
using RSP = RandomSoundPlayer;
using RLSP = RandomLoopingSoundPlayer;

public class GameManager : MonoBehaviour
{
    public RSP bulletHitDirtSound, bulletHitMetalSound, bulletHitGlassSound, bulletHitFleshSound;
    public Il2CppSystem.Collections.Generic.List<SquadMemberVoicePack> squadMemberVoicePacks;
    public Il2CppReferenceArray<MissionInfo> missionInfo;

    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }

    public class MissionInfo : Il2CppSystem.Object
    {
        public AudioClip briefingVO, debriefingSucceedVO, debriefingFailVO;
    }
}

public class SoundManager : MonoBehaviour
{
    public Il2CppReferenceArray<AudioClip> battleMusicClips;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class MissionManager : MonoBehaviour
{
    public int missionIndex;
    public RLSP missionMusicObject;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }

    public enum MissionStatus { Success, Fail }
}

public class HUD : MonoBehaviour
{
    public RLSP victoryMusic, defeatMusic;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class MainMenuScreen : MonoBehaviour
{
    public AS menuMusic;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
}

public class BriefingScreen : MonoBehaviour
{
    public AS briefingMusic, voSound;
    public static int missionToLoad;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class DebriefingScreen : MonoBehaviour
{
    public AS victoryMusic, defeatMusic, voSound;
    public static int missionIndex;
    public static MissionManager.MissionStatus missionStatus;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class EquipmentBase : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
}

public class WeaponBase : EquipmentBase
{
    public AS fireSound, reloadSound1st, reloadSound3rd;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class WeaponBaseRocketLauncher : WeaponBase { public AS fireSound1st; }
public class WeaponGarand : WeaponBase { public AS pingSound; }
public class WeaponColt45 : WeaponBase { }
public class WeaponK98 : WeaponBase { }
public class WeaponSpringfield : WeaponBase { }
public class WeaponWaltherP38 : WeaponBase { }
public class WeaponThompson : WeaponBase { }
public class WeaponMP40 : WeaponBase { }
public class WeaponBazooka : WeaponBaseRocketLauncher { }
public class WeaponPanzerschreck : WeaponBaseRocketLauncher { }

public class WeaponMG42 : MonoBehaviour
{
    public AS fireSound, reloadSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class EquipmentAPMine : EquipmentBase
{
    public AS useSound;
    public RSP explodeSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public new void Awake() { }
}

public class EquipmentDynamite : EquipmentBase
{
    public AS useSound, beepSound, tictocSound;
    public RSP explodeSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public new void Awake() { }
}

public class EquipmentGrenade : EquipmentBase
{
    public RSP bounceSound, explodeSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public new void Awake() { }
}

public class EquipmentCoin : EquipmentBase
{
    public AS useSound;
    public RSP bounceSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public new void Awake() { }
}

public class EquipmentMedkit : EquipmentBase
{
    public AS useSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public new void Awake() { }
}

public class EquipmentBinoculars : EquipmentBase
{
    public AS useSound, dismissSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public new void Awake() { }
}

public class ControllerBase : MonoBehaviour { public RSP damagedSound, deathSound; }

public class PlayerController : ControllerBase
{
    public AS pickupGunSound, pickupItemSound, switchWeaponSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class AIController : ControllerBase
{
    public RSP alertSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class GermanShepherd : AIController
{
    public RSP attackSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
}

public class SquadMember : ControllerBase
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class NPC : MonoBehaviour
{
    public RSP killedPlayerSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class Tank : MonoBehaviour
{
    public AS idleLoopSound, moveLoopSound, turretLoopSound;
    public RSP fireSound, turretStartStopSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class FootStepSoundPlayer : MonoBehaviour
{
    public Il2CppReferenceArray<AudioClip> clips;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class RandomSoundPlayer : MonoBehaviour
{
    public Il2CppReferenceArray<AudioClip> clips;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
}

public class RandomLoopingSoundPlayer : MonoBehaviour
{
    public Il2CppReferenceArray<AudioClip> clips;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
}

public class ProjectileRocket : MonoBehaviour
{
    public AS flySound;
    public RSP explosionSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class AttachmentHandler : MonoBehaviour
{
    public AS carHitBodySound, throwGrenadeSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

public class ExplodeWhenDamaged : MonoBehaviour
{
    public RSP explodeSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
}

public class MineField : MonoBehaviour
{
    public RSP explodeSound;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
}

public class SquadMemberVoicePack : UnityEngine.Object
{
    public RSP attackMyTargetSound, fireAtWillSound, followSound, holdFireSound, holdPositionSound,
        switchToSound, killSound, damagedSound, deathSound, friendlyFireSound, objectivesCompleteSound,
        noTargetSound;
}
