/*
 * Maps each stamp type to a category, each category to a heading, and each stamp to a display
 * title. All three use switch expressions whose discard arms catch every value not named. Category
 * and CategoryTitle work as a pair: Category picks the group a stamp is shown under, and
 * CategoryTitle gives that group's label.
 */
namespace SnapBar.Core;

/// <summary>
/// Category names every General, Security, Access, Cameras and Fire stamp explicitly. Any other
/// stamp, such as Rack, NetworkSwitch, Router, Wap, Server, Workstation, DataOutlet or Nvr, falls
/// to Network through the discard arm, and so does any stamp type not listed here. Title ends the
/// same way: its discard arm returns "UPS", so any stamp without its own arm is titled UPS.
/// </summary>
public static class StampTypeExtensions
{
    /// <summary>The category a stamp belongs to.</summary>
    public static StampCategory Category(this StampType type) => type switch
    {
        StampType.NumberCircle
            or StampType.CheckMark
            or StampType.CheckBox
            or StampType.CheckCircle
            or StampType.CircleSlash => StampCategory.General,

        StampType.DoorContact
            or StampType.MotionDetector
            or StampType.GlassBreak
            or StampType.Keypad
            or StampType.Siren
            or StampType.PanicButton
            or StampType.AlarmPanel
            or StampType.BeamSensor => StampCategory.Security,

        StampType.AccessReader
            or StampType.AccessDoor
            or StampType.Maglock
            or StampType.Strike
            or StampType.RimStrike
            or StampType.Button
            or StampType.Rex
            or StampType.Biometric
            or StampType.Intercom
            or StampType.Turnstile
            or StampType.Ept => StampCategory.Access,

        StampType.CameraBox
            or StampType.Camera360
            or StampType.CameraDome
            or StampType.CameraPTZ
            or StampType.CameraBullet
            or StampType.CameraThermal => StampCategory.Cameras,

        StampType.SmokeDetector
            or StampType.HeatDetector
            or StampType.PullStation
            or StampType.HornStrobe
            or StampType.Facp
            or StampType.Sprinkler
            or StampType.FireExtinguisher => StampCategory.Fire,

        _ => StampCategory.Network,
    };

    /// <summary>
    /// The discard arm covers Network and any value not listed, so each of them gets the heading
    /// "IT / Network".
    /// </summary>
    public static string CategoryTitle(this StampCategory category) => category switch
    {
        StampCategory.General => "General",
        StampCategory.Security => "Security",
        StampCategory.Access => "Access",
        StampCategory.Cameras => "Cameras",
        StampCategory.Fire => "Fire",
        _ => "IT / Network",
    };

    /// <summary>The display title of a stamp.</summary>
    public static string Title(this StampType type) => type switch
    {
        StampType.NumberCircle => "Number Circle",
        StampType.CheckMark => "Check Mark",
        StampType.CheckBox => "Check Box",
        StampType.CheckCircle => "Check Circle",
        StampType.CircleSlash => "Circle Slash",
        StampType.DoorContact => "Door Contact",
        StampType.MotionDetector => "Motion Detector",
        StampType.GlassBreak => "Glass Break",
        StampType.Keypad => "Keypad",
        StampType.Siren => "Siren / Sounder",
        StampType.PanicButton => "Panic Button",
        StampType.AlarmPanel => "Alarm Panel",
        StampType.BeamSensor => "Beam Sensor",
        StampType.AccessReader => "Access Reader",
        StampType.AccessDoor => "Access Door",
        StampType.Maglock => "Maglock",
        StampType.Strike => "Strike",
        StampType.RimStrike => "Rim Strike",
        StampType.Button => "Push Button",
        StampType.Rex => "Request to Exit",
        StampType.Biometric => "Biometric Reader",
        StampType.Intercom => "Intercom",
        StampType.Turnstile => "Turnstile",
        StampType.Ept => "Power Transfer (EPT)",
        StampType.CameraBox => "Camera (Box)",
        StampType.Camera360 => "Camera (360°)",
        StampType.CameraDome => "Camera (Dome)",
        StampType.CameraPTZ => "Camera (PTZ)",
        StampType.CameraBullet => "Camera (Bullet)",
        StampType.CameraThermal => "Camera (Thermal)",
        StampType.SmokeDetector => "Smoke Detector",
        StampType.HeatDetector => "Heat Detector",
        StampType.PullStation => "Pull Station",
        StampType.HornStrobe => "Horn / Strobe",
        StampType.Facp => "Fire Panel (FACP)",
        StampType.Sprinkler => "Sprinkler Head",
        StampType.FireExtinguisher => "Fire Extinguisher",
        StampType.Rack => "Equipment Rack",
        StampType.NetworkSwitch => "Network Switch",
        StampType.Router => "Router",
        StampType.Wap => "Wireless AP",
        StampType.Server => "Server",
        StampType.Workstation => "Workstation",
        StampType.DataOutlet => "Data Outlet",
        StampType.Nvr => "NVR / Recorder",
        _ => "UPS",
    };
}
