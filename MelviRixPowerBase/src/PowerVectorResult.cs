/*
 * Plain holder of sixteen doubles in cos and sin pairs, eight for U and eight for I, with no
 * methods.
 */
namespace MelviRix.Power.Base
{
  public class PowerVectorResult
  {
    /// <summary>
    /// Each field starts as NaN, so a field left unset stays distinct from a computed zero.
    /// </summary>
    public double Uacos = double.NaN;
    public double Uasin = double.NaN;
    public double Ubcos = double.NaN;
    public double Ubsin = double.NaN;
    public double Uccos = double.NaN;
    public double Ucsin = double.NaN;
    public double Upcos = double.NaN;
    public double Upsin = double.NaN;
    public double Iacos = double.NaN;
    public double Iasin = double.NaN;
    public double Ibcos = double.NaN;
    public double Ibsin = double.NaN;
    public double Iccos = double.NaN;
    public double Icsin = double.NaN;
    public double Ipcos = double.NaN;
    public double Ipsin = double.NaN;
  }
}
