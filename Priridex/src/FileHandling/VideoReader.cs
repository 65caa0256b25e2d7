using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace Priridex.FileHandling
{
	/// <summary>
	/// Helper class for media that we can detect/resize.
	/// </summary>
    public static class VideoReader
    {
		/// <summary>
		/// Get the width and height of the loaded media.
		/// </summary>
        public static Rectangle GetVideoDimensions(string file)
        {
			bool videoSizeFound = false;
			Rectangle videoSize = new Rectangle();
            
            System.DateTime startCheckTime = System.DateTime.Now;

            WMPLib.WindowsMediaPlayer wmp = null;
            try
            {
                // Any COM failure, including creating the player, returns the empty rectangle.
                wmp = (WMPLib.WindowsMediaPlayer)Activator.CreateInstance(
                            Type.GetTypeFromCLSID(new Guid("6BF52A52-394A-11D3-B153-00C04F79FAA6")));

                // Mute the media
                wmp.settings.mute = true;

                // Disable the UI
                wmp.uiMode = "invisible";

                // Load the file and start playing.
                wmp.URL = file;
                // Playback has to start because the size is read only once playState reports
                // playing.
                wmp.controls.play();


                // Polls every 100 ms for up to 10 seconds; on timeout the rectangle stays 0 x 0.
                while (!videoSizeFound && ((System.DateTime.Now.Subtract(startCheckTime)).TotalSeconds < 10))
                {
                    // Wait (briefly) for the video to open (and report its properties).
                    Thread.Sleep(100);
                    // Processes queued window messages, including the player's, while this thread
                    // waits.
                    Application.DoEvents();

                    // Check the Media Width/Height Count
                    if ((   wmp.playState == WMPLib.WMPPlayState.wmppsPlaying) 
                            && (wmp.currentMedia != null)
                            && (wmp.currentMedia.imageSourceHeight > 0) 
                            && (wmp.currentMedia.imageSourceWidth > 0))
                    {
                        videoSize.Width = wmp.currentMedia.imageSourceWidth;
                        videoSize.Height = wmp.currentMedia.imageSourceHeight;
                        videoSizeFound = true;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            finally
            {
                // The player is stopped and closed after a COM error too. Errors from stop and
                // close are ignored, so a size already found is still returned.
                try
                {
                    wmp.controls.stop();
                    wmp.close();
                    wmp = null;
                }
                catch (Exception) { }
            }

            // X and Y are always 0; only Width and Height carry data.
            return videoSize;
        }

		/// <summary>
		/// Confirm that 'rect' is of a valid aspect ratio, to be dislayed without looking distorted.
		/// </summary>
		public static bool IsAspectRatioValid(Rectangle rect)
		{
			// Decimal division throws on a zero height, which is caught below and reported as
			// invalid.
			decimal width = rect.Width;
			decimal height = rect.Height;

			try
			{
				// Only ratios strictly between 1.75 and 1.8 pass: 1920x1080 gives 1.777 and
				// passes, while 1024x768 gives 1.333 and fails.
				double aspectRatio = (double)(decimal.Divide(width, height));

				// 1.79 is longest aspect ratio we're doing.
				if ((aspectRatio > 1.75d) && (aspectRatio < 1.8d))
				{
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}
    }
}
