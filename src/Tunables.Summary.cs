using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree {

  /// <summary>
  /// Static catalogue of every tunable value. It joins the values coded in this file with the gem
  /// and encounter catalogues, indexes them by Id, and overlays one dictionary of edited numbers on
  /// top of the coded defaults.
  /// </summary>
  public static partial class Tunables {
    /// <summary>
    /// One tunable value with its default. It is immutable once built. Edited numbers live in the
    /// Tunables edit map and never change a Knob, so Base always stays the coded default.
    /// </summary>
    public sealed partial class Knob {
    }
  }
}
