/*
 * Names four kinds of combat sound: hit, head hit, kill and melee kill.
 */
namespace CombatSounds
{
    enum SoundKind
    {
        Hit,
        HeadHit,
        Kill,
        MeleeKill
    }
}
