using System;
using System.Collections.Generic;
using System.Linq;
namespace DeviceBattery;

public sealed partial class ReactiveEffect {

    public sealed partial record EffectOpt;
}
