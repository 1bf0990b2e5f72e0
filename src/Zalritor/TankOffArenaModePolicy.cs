namespace Zalritor{

// Tank Off has exactly one arena mode.
public static class TankOffArenaModePolicy{
    public const string RoomMode = "ctf";

    /// <summary>
    /// requestedMode is ignored, so every request becomes CaptureTheFlag.
    /// </summary>
    public static ArenaMode Enforce(ArenaMode requestedMode){
        return ArenaMode.CaptureTheFlag;
    }
}

}
