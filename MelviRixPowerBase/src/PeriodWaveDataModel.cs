/*
 * Plain data holder for an element number, two lists of doubles named U and I, and a long
 * MidZeroPointNo.
 */
using System.Collections.Generic;

namespace MelviRix.Power.Base
{
  public class PeriodWaveDataModel
  {
    public int ElementNo { get; set; }
    public List<double> UList { get; set; }
    public List<double> IList { get; set; }
    public long MidZeroPointNo { get; set; }
  }
}
