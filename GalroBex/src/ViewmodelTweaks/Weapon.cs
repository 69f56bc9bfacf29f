/*
 * Enumerates weapon kinds; None comes first, so it is value zero and the default of any unset
 * Weapon, and Katana is one.
 */
namespace ViewmodelTweaks;

public enum Weapon
{
    None,                                 // no gun, or an unrecognised one
    Katana, Flamberge, AAA12, AK_K, AR15, Bayshore, BeamLoad, Bender, BlankState, Bukanee,
    Crisis, DF_Torrent, DualLauncher, Elephant, FG42, Gamma, GammaGen2, GlaiveGun, Glock,
    Gun, Gust, HandCanon, Havoc, Hill_H15, HK_Caws, HK_G11, Impetus, Kanye, Keso,
    Kusma, M2000, Mac10, Minigun, Mortini, Oklahoma, Phoenix, Prophet, QCW05, Revolver,
    RocketLauncher, SawedOff, Serac, Shotgun, Silenzzio, SmithCarbine, SMG, Tromblonj,
    Warden, Webley, Yangtse
}
