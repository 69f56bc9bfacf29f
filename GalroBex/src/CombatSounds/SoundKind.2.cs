/*
 * Four sound kinds, numbered from zero: hit, head hit, kill, melee kill.
 */
namespace CombatSounds;

internal enum SoundKind
{
	Hit = 0,
	HeadHit = 1,
	Kill = 2,
	MeleeKill = 3,
}
