namespace TelneVia.Services
{
    /// The one place a <see cref="FrameReason"/> becomes words. Before this, four surfaces each kept
    /// their own table with their own wording, and the four had already drifted.
    public static class FrameReasonText
    {
        /// A short reason for a status line, as of now. No emulator means the renderer cannot be
        /// named, and the sentence has to own that too.
        public static string Long(FrameReason r) => r switch
        {
            FrameReason.Measured => "The game's own frames",
            FrameReason.Measuring => "Measuring…",
            FrameReason.NoGame => "No game",
            FrameReason.NoFrames => "No frames from the game",
            FrameReason.Minimised => "Game minimised",
            FrameReason.NotReachingScreen => "Display rate",
            FrameReason.Covered => "A full-screen window is in front",
            FrameReason.PresenterNotFound => "No frames from the game",
            FrameReason.NotMeasuredForThisEmulator => "Display rate",
            FrameReason.SensorUnavailable => "Display rate · game sensor off",
            FrameReason.NoDisplayReading => "Measuring…",
            FrameReason.PresenterSilent => "Display rate",
            FrameReason.OffScreen => "Game window isn't on screen",
            FrameReason.WindowUnknown => "Can't find the game's window",
            FrameReason.NotComposed => "Frames not being composed",
            FrameReason.NotMeasuredOnThisWindows => "Display rate",
            FrameReason.NotInFront => "Game not in front",
            _ => "Not measured",
        };

        /// The short readout for the image HUD next to "Not measured", as of now. A renderer label
        /// would be precisely wrong here: this method is also called with no emulator alive at all
        /// (the monitor's empty-click tooltip).
        public static string Short(FrameReason r) => r switch
        {
            FrameReason.Measuring or FrameReason.NoDisplayReading => "MEASURING",
            FrameReason.NoFrames => "NO FRAMES",
            FrameReason.Minimised => "MINIMISED",
            FrameReason.Covered or FrameReason.OffScreen => "HIDDEN",
            FrameReason.NotComposed => "NOT COMPOSED",
            FrameReason.NotInFront => "NOT IN FRONT",
            FrameReason.WindowUnknown => "NO WINDOW",
            FrameReason.PresenterNotFound => "NO FRAMES",
            FrameReason.NoGame => "FPS",
            _ => "FPS",
        };
    }
}
