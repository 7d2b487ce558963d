namespace RecordKit.Recorders.Input;

public enum KeystrokeMode
{
    Off,
    ShortcutsOnly,
    AllKeys,
}
