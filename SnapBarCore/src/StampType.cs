namespace SnapBar.Core;

/// <summary>The stamp categories, in display order.</summary>
public enum StampCategory
{
    /// <summary>
    /// The declaration order is the display order.
    /// </summary>
    General,
    Security,
    Access,
    Cameras,
    Fire,
    Network
}

/// <summary>Every stamp SnapBar can place, grouped by category. <c>NumberCircle</c> is the numbered marker.</summary>
public enum StampType
{
    // ----- GENERAL -----
    NumberCircle,             // the numbered callout dot
    /// <summary>
    /// Values are positional, so adding or reordering members changes the numbers of all later
    /// members.
    /// </summary>
    CheckMark,
    CheckBox,
    CheckCircle,
    CircleSlash,              // "not present"

    // ----- SECURITY -----
    DoorContact,
    /// <summary>
    /// Drawn as a cone from one corner with detection arcs.
    /// </summary>
    MotionDetector,           // PIR / passive infrared cone
    GlassBreak,
    Keypad,
    Siren,
    PanicButton,
    AlarmPanel,
    /// <summary>
    /// Drawn as two end boxes with a dashed beam between them.
    /// </summary>
    BeamSensor,               // photoelectric beam emitter/receiver pair

    // ----- ACCESS CONTROL -----
    AccessReader,             // card reader
    AccessDoor,               // door with its swing
    Maglock,                  // electromagnetic lock
    Strike,                   // electric strike
    RimStrike,                // rim / bolt-release strike
    /// <summary>
    /// Button sits in the access group even though its glyph is drawn in the first block of the
    /// switch.
    /// </summary>
    Button,                   // request-to-exit button
    Rex,                      // Request to Exit sensor
    Biometric,                // biometric reader (fingerprint / iris)
    Intercom,                 // intercom / VoIP entry station
    Turnstile,
    Ept,                      // electronic pass-through turnstile

    // ----- CCTV CAMERAS -----
    CameraBox,                // fixed box camera symbol
    Camera360,                // panoramic / fisheye camera symbol
    CameraDome,               // in-ceiling dome camera
    CameraPTZ,                // pan-tilt-zoom camera / positioner
    CameraBullet,             // wall-mount bullet camera
    CameraThermal,            // thermal imaging camera

    // ----- FIRE ALARM -----
    SmokeDetector,
    HeatDetector,
    PullStation,              // manual pull station
    HornStrobe,               // horn / strobe notification appliance
    Facp,                     // fire alarm control panel
    Sprinkler,
    FireExtinguisher,

    // ----- NETWORK / CABLING -----
    Rack,                     // equipment rack / cabinet
    NetworkSwitch,
    Router,
    Wap,                      // wireless access point
    Server,
    Workstation,              // workstation / endpoint device
    DataOutlet,               // data outlet drop
    Nvr,                      // network video recorder
    Ups,                      // uninterruptible power supply
}
