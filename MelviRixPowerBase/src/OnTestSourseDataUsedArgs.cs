/*
 * Event data carrying a single value, LastDataNo, as a long.
 */
using System;

namespace MelviRix.Power.Base
{
  public class OnTestSourseDataUsedArgs : EventArgs
  {
    public long LastDataNo { get; set; }
  }
}
