using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    private const double DiagSweep = 0.16;
}
