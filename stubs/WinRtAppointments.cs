// Stand-in for the WinRT calendar API (Windows.ApplicationModel.Appointments), which exists only on
// Windows 10+. Fx3Sys (会议提醒) calls it only there; off Windows it never runs. This machine has no
// Windows calendar store, so the stand-in hands back none, which the caller reports as "no data".
namespace Windows.ApplicationModel.Appointments;

public enum AppointmentStoreAccessType { AppCalendarsReadWrite, AllCalendarsReadOnly }

public static class AppointmentManager
{
    public static Task<AppointmentStore?> RequestStoreAsync(AppointmentStoreAccessType options) =>
        Task.FromResult<AppointmentStore?>(null);
}

public sealed class AppointmentStore
{
    public Task<IReadOnlyList<Appointment>> FindAppointmentsAsync(DateTimeOffset rangeStart, TimeSpan rangeLength, FindAppointmentsOptions options) =>
        Task.FromResult<IReadOnlyList<Appointment>>(Array.Empty<Appointment>());
}

public sealed class FindAppointmentsOptions
{
    public uint MaxCount { get; set; }
    public IList<string> FetchProperties { get; } = new List<string>();
}

public static class AppointmentProperties
{
    public static string StartTime => "Appointment.StartTime";
    public static string AllDay => "Appointment.AllDay";
}

public sealed class Appointment
{
    public bool AllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
}
