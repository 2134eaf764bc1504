/*
 * Three filter settings: None, or keep only Odd or Even.
 */
namespace DorleRaLibS.Masses
{
    public enum PairedElectronFilter { None, Odd, Even }
}
