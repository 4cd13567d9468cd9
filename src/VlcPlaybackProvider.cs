/*
 * Shows LibVLC playback inside a WPF grid. One LibVLC engine is created lazily under a lock and
 * shared by every provider until Shutdown disposes it, and PreloadAsync can build it early on a
 * worker thread. Each provider makes its own media player from that engine and puts a VideoView
 * showing it into the given grid. Media must be loaded before Seek does anything. Once Dispose has
 * run, the transport calls do nothing, and the shared engine is left for Shutdown.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace FLEXConvertor
{
    /// <summary>
    /// VLC playback backend implementation for FLEXConvertor.
    /// Uses a single LibVLC instance shared by all players.
    /// </summary>
    public class VlcPlaybackProvider : IDisposable
    {
        /// <summary>
        /// Guards creation and disposal of the shared engine so concurrent callers never build two
        /// instances.
        /// </summary>
        private static readonly object _syncLock = new object();
        /// <summary>
        /// Null until first requested, and null again after Shutdown; the next request then builds
        /// a fresh engine.
        /// </summary>
        private static LibVLC _sharedLibVLC;
        /// <summary>
        /// This provider's copy of the shared engine reference, taken at construction; a later
        /// Shutdown does not replace it.
        /// </summary>
        private LibVLC _libVLC;
        private VideoView _videoView;
        /// <summary>
        /// Kept so Dispose can remove the video view from the grid it was added to.
        /// </summary>
        private Grid _playbackGrid;

        /// <summary>
        /// Gets the shared LibVLC instance. Creates if not already existing.
        /// </summary>
        public static LibVLC GetSharedLibVLC()
        {
            lock (_syncLock)
            {
                if (_sharedLibVLC == null)
                {
                    try
                    {
                        Core.Initialize(); // Loads the native libvlc libraries
                    }
                    catch (Exception ex)
                    {
                        // A failed native load is only logged, so creation goes on to the
                        // constructor below, and any exception it throws reaches the caller.
                        System.Diagnostics.Debug.WriteLine($"Core.Initialize failed: {ex.Message}");
                    }

                    // --avcodec-hw=any: Allow any hardware decoder
                    // --vout=d3d11: Direct3D 11 video output
                    // --file-caching=3000: 3 second file caching
                    // --network-caching=3000: 3 second network caching
                    // --ffmpeg-threads=0: Let ffmpeg choose the thread count
                    // --no-spu: Subtitles disabled
                    // --no-osd: No on-screen display (WPF UI handles controls)
                    // --no-fullscreen: No automatic fullscreen window
                    // --drop-late-frames & --skip-frames: Drop or skip frames that arrive late
                    // --no-audio-time-stretch: Audio time stretching disabled
                    var options = new List<string>
                    {
                        "--avcodec-hw=any",
                        "--vout=d3d11",
                        "--file-caching=3000",
                        "--network-caching=3000",
                        "--ffmpeg-threads=0",
                        "--no-spu",
                        "--no-osd",
                        "--no-fullscreen",
                        "--drop-late-frames",
                        "--skip-frames",
                        "--no-audio-time-stretch"
                    };

                    // Every later call returns this same object until Shutdown clears it.
                    _sharedLibVLC = new LibVLC(options.ToArray());
                }
                return _sharedLibVLC;
            }
        }

        /// <summary>
        /// Disposes the shared LibVLC instance.
        /// </summary>
        public static void Shutdown()
        {
            lock (_syncLock)
            {
                if (_sharedLibVLC != null)
                {
                    try
                    {
                        _sharedLibVLC.Dispose();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"VlcPlaybackProvider shutdown error: {ex.Message}");
                    }
                    // Cleared even if Dispose threw, so the next GetSharedLibVLC creates a new
                    // engine; providers built earlier still hold the old reference.
                    _sharedLibVLC = null;
                }
            }
        }

        /// <summary>
        /// Preloads VLC on a background thread so the player starts
        /// without blocking the UI later.
        /// </summary>
        public static async Task PreloadAsync()
        {
            // Creates the engine on the thread pool, and the throwaway player is disposed at once
            // as a warm-up. Failures are logged and not rethrown, so the returned task completes
            // normally.
            await Task.Run(() =>
            {
                try
                {
                    var lib = GetSharedLibVLC();
                    using (var warmup = new MediaPlayer(lib))
                    {
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"VLC preload failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Set in the constructor and cleared by Dispose, so it can be null after disposal.
        /// </summary>
        public MediaPlayer MediaPlayer { get; private set; }
        public bool IsPlaying => !_disposed && MediaPlayer?.IsPlaying == true;
        private bool _disposed = false;

        /// <summary>
        /// Any failure, including a failure to create the shared engine, is logged and rethrown
        /// with a message prefix, keeping the original as the inner exception.
        /// </summary>
        public VlcPlaybackProvider(Grid playbackGrid)
        {
            try
            {
                _playbackGrid = playbackGrid; // Store reference for disposal
                _libVLC = GetSharedLibVLC();
                MediaPlayer = new MediaPlayer(_libVLC);
                _videoView = new VideoView
                {
                    MediaPlayer = MediaPlayer,
                    Background = System.Windows.Media.Brushes.Black
                };
                // Clearing first makes the video view the grid's only child, whatever the grid
                // held before.
                _playbackGrid.Children.Clear();
                _playbackGrid.Children.Add(_videoView);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"VLC initialization error: {ex.Message}");
                throw new Exception("VLC player initialization failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns false for an empty path, a disposed provider or any exception while loading. The
        /// path is parsed as a Uri, so a string it cannot parse, such as a relative path, also
        /// gives false.
        /// </summary>
        public async Task<bool> LoadMedia(string filePath, bool isAudioOnly)
        {
            if (_disposed || string.IsNullOrEmpty(filePath))
                return false;

            try
            {
                // Stopping, releasing and building media run on the thread pool so the calling
                // thread is not blocked.
                await Task.Run(() =>
                {
                    if (_disposed) return;
                    
                    if (MediaPlayer.IsPlaying)
                        MediaPlayer.Stop();
                    
                    // The getter hands back its own reference, released here. The player keeps
                    // its own reference to the media it is given, so this one is released once set.
                    MediaPlayer.Media?.Dispose();
                    using var media = new Media(_libVLC, new Uri(filePath));
                    // This per-media option turns off video for this file only; the shared
                    // engine's options stay unchanged.
                    if (isAudioOnly)
                        media.AddOption(":no-video");
                    MediaPlayer.Media = media;
                });
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"LoadMedia error: {ex.Message}");
                return false;
            }
        }

        public void Play()
        {
            if (_disposed) return;
            // Exceptions from the player are swallowed, so callers get no signal that the call
            // failed.
            try { MediaPlayer.Play(); } catch { }
        }

        public void Pause()
        {
            if (_disposed) return;
            // SetPause(true) pauses rather than toggling, so calling Pause twice leaves playback
            // paused.
            try { MediaPlayer.SetPause(true); } catch { }
        }

        public void Stop()
        {
            if (_disposed) return;
            try { MediaPlayer.Stop(); } catch { }
        }

        public void Seek(TimeSpan time)
        {
            // With no media loaded there is nothing to position, so the call is ignored.
            if (_disposed || MediaPlayer?.Media == null) return;
            
            try
            {
                // Captured before moving so the branches below can restore the earlier play or
                // pause state after the position change.
                bool wasPlaying = MediaPlayer.IsPlaying;
                // Fractions of a millisecond are truncated: 1.5007 seconds is 1500.7 ms, which
                // becomes 1500.
                long ms = (long)time.TotalMilliseconds;
                MediaPlayer.Time = ms;
                
                if (wasPlaying)
                {
                    if (!MediaPlayer.IsPlaying)
                    {
                        MediaPlayer.Play();
                    }
                }
                else
                {
                    // Seeking while paused keeps the player paused, even if the position change
                    // left it running.
                    if (MediaPlayer.IsPlaying)
                    {
                        MediaPlayer.SetPause(true);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"VLC Seek error: {ex.Message}");
            }
        }

        public long GetTime()
        {
            // The position is in milliseconds. A result of 0 means disposed, no player or a failed
            // read, and looks the same as the start of the media.
            if (_disposed || MediaPlayer == null) return 0;
            try { return MediaPlayer.Time; } catch { return 0; }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Set first, so the public methods stop working even while the teardown below is still
            // running.
            _disposed = true;

            try
            {
                if (MediaPlayer != null)
                {
                    MediaPlayer.Stop();

                    // When called from another thread, the player is disposed on the view's
                    // dispatcher thread, and this call blocks until that finishes.
                    if (_videoView != null && !_videoView.Dispatcher.CheckAccess())
                    {
                        _videoView.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                MediaPlayer?.Dispose();
                                MediaPlayer = null;
                            }
                            catch { }
                        });
                    }
                    else
                    {
                        MediaPlayer?.Dispose();
                        MediaPlayer = null;
                    }
                }

                if (_videoView != null)
                {
                    // Grid children belong to the UI thread, so clearing them from another thread
                    // is passed to the view's dispatcher.
                    if (!_videoView.Dispatcher.CheckAccess())
                    {
                        _videoView.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                if (_playbackGrid != null)
                                {
                                    _playbackGrid.Children.Clear();
                                    _playbackGrid = null;
                                }
                                _videoView = null;
                            }
                            catch { }
                        });
                    }
                    else
                    {
                        if (_playbackGrid != null)
                        {
                            _playbackGrid.Children.Clear();
                            _playbackGrid = null;
                        }
                        _videoView = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors anywhere in teardown are only logged, and the provider stays marked as
                // disposed.
                Debug.WriteLine($"VLC disposal error: {ex.Message}");
            }
        }
    }
}
