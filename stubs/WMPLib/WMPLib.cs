// Stand-in for the Windows Media Player interop assembly (WMPLib): only the types and members that
// VideoReader uses. The player itself is a COM server; where COM exists the real interop assembly
// is used instead. Mono has no COM, so here nothing implements these interfaces.
namespace WMPLib
{
    public enum WMPPlayState
    {
        wmppsUndefined = 0,
        wmppsStopped = 1,
        wmppsPaused = 2,
        wmppsPlaying = 3
    }

    public interface IWMPSettings
    {
        bool mute { get; set; }
    }

    public interface IWMPControls
    {
        void play();
        void stop();
    }

    public interface IWMPMedia
    {
        int imageSourceWidth { get; }
        int imageSourceHeight { get; }
    }

    public interface WindowsMediaPlayer
    {
        IWMPSettings settings { get; }
        IWMPControls controls { get; }
        IWMPMedia currentMedia { get; }
        WMPPlayState playState { get; }
        string uiMode { get; set; }
        string URL { get; set; }
        void close();
    }
}
