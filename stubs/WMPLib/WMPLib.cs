// Stand-in for the Windows Media Player interop assembly (WMPLib): only the types and members that
// VideoReader uses. Priridex.csproj references this stand-in on every platform, not the real interop
// assembly. The player is a COM server that VideoReader creates by its CLSID and casts to these
// interfaces; they carry no COM identity and Mono has no COM, so nothing implements them and
// VideoReader returns its empty rectangle.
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
