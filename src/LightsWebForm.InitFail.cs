using System.Text.Json;
namespace DeviceBattery;
sealed partial class LightsWebForm : Form {
    /// <summary>
    /// None is the first member, so it is this enum's default value.
    /// </summary>
    enum InitFail { None, Loader, Runtime, Other }
}
